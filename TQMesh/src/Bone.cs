/*
 * Reads and writes fixed 88-byte bone records. Each record is a 32-byte NUL-padded ASCII name, two
 * 32-bit integers, nine floats for a 3×3 axes array and three floats for a position. ParseMany
 * reads a 32-bit count and cuts the bytes that follow into 88-byte slices for Parse. GetBytes
 * emits the same fields in the same order.
 */
namespace TQ.Mesh
{
    using System;
    using System.IO;
    using System.Text;

    public class Bone
    {
        /// <summary>
        /// 32 name bytes + 4 + 4 + 36 axes bytes + 12 position bytes = 88.
        /// </summary>
        private const int BinaryLength = 88;

        public Bone(string name, int firstChild, int childCount, float[,] axes, float[] position)
        {
            this.Name = name;
            this.FirstChild = firstChild;
            this.ChildCount = childCount;
            this.Axes = axes;
            this.Position = position;
        }

        public string Name { get; set; }

        public int FirstChild { get; set; }

        public int ChildCount { get; set; }

        public float[,] Axes { get; set; }

        public float[] Position { get; set; }

        public static Bone[] ParseMany(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            var boneCount = reader.ReadInt32();
            // Negative counts are rejected, and so are counts needing more than the bytes left;
            // with 200 bytes left at most 2 bones are accepted, so a corrupt count fails before
            // the array is allocated.
            if (boneCount < 0 || boneCount > (reader.BaseStream.Length - reader.BaseStream.Position) / BinaryLength)
            {
                throw new InvalidDataException("Bone count exceeds the section length.");
            }

            var bones = new Bone[boneCount];

            for (var i = 0; i < bones.Length; i++)
            {
                bones[i] = Parse(reader.ReadBytes(BinaryLength));
            }

            return bones;
        }

        public static Bone Parse(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            // Trailing NUL padding is stripped, so a 4-character name comes back without its 28
            // padding bytes.
            var name = Encoding.ASCII.GetString(reader.ReadBytes(32)).TrimEnd('\0');
            var firstChild = reader.ReadInt32();
            var childCount = reader.ReadInt32();

            // axes
            var axes = new float[3, 3];
            // Axes fill row by row, axes[0,0..2] first and then rows 1 and 2; GetBytes writes them
            // in the same order.
            for (var x = 0; x < 3; x++)
            {
                for (var y = 0; y < 3; y++)
                {
                    axes[x, y] = reader.ReadSingle();
                }
            }

            // position
            var position = new float[3];
            for (var x = 0; x < 3; x++)
            {
                position[x] = reader.ReadSingle();
            }

            return new Bone(name, firstChild, childCount, axes, position);
        }

        public byte[] GetBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            var nameBytes = Encoding.ASCII.GetBytes(this.Name.PadRight(32, '\0'));
            // A name over 32 characters is not padded and encodes to more than 32 bytes, which
            // would break the fixed record size, so it is refused.
            if (nameBytes.Length != 32)
            {
                throw new InvalidOperationException("A bone's name cannot be longer than 32 bytes!");
            }

            writer.Write(nameBytes);

            writer.Write(this.FirstChild);
            writer.Write(this.ChildCount);

            for (var x = 0; x < 3; x++)
            {
                for (var y = 0; y < 3; y++)
                {
                    writer.Write(this.Axes[x, y]);
                }
            }

            for (var x = 0; x < 3; x++)
            {
                writer.Write(this.Position[x]);
            }

            return stream.ToArray();
        }
    }
}
