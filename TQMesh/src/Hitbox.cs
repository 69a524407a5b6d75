/*
 * Reads and writes fixed 96-byte hitbox records. Each record is a 32-byte NUL-padded ASCII name,
 * one position row, a 3×3 axes array, a second position row and four raw bytes kept uninterpreted.
 * ParseMany reads a 32-bit count and hands each 96-byte slice to Parse. GetBytes writes the fields
 * back in the same order.
 */
namespace TQ.Mesh
{
    using System;
    using System.IO;
    using System.Text;

    public class Hitbox
    {
        /// <summary>
        /// 32 name bytes + 12 + 36 axes bytes + 12 + 4 raw bytes = 96.
        /// </summary>
        private const int BinaryLength = 96;

        public Hitbox(string name, float[,] positions, float[,] axes, byte[] bytes)
        {
            this.Name = name;
            this.Positions = positions;
            this.Axes = axes;
            this.Bytes = bytes;
        }

        public string Name { get; set; }

        public float[,] Positions { get; set; }

        public float[,] Axes { get; set; }

        public byte[] Bytes { get; set; }

        public static Hitbox[] ParseMany(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));

            var hitboxCount = reader.ReadInt32();
            // Negative counts, and counts larger than the remaining bytes divided by 96, are
            // rejected before the array is allocated.
            if (hitboxCount < 0 || hitboxCount > (reader.BaseStream.Length - reader.BaseStream.Position) / BinaryLength)
            {
                throw new InvalidDataException("Hitbox count exceeds the section length.");
            }

            var hitboxes = new Hitbox[hitboxCount];

            for (var i = 0; i < hitboxes.Length; i++)
            {
                hitboxes[i] = Parse(reader.ReadBytes(BinaryLength));
            }

            return hitboxes;
        }

        public static Hitbox Parse(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            var name = Encoding.ASCII.GetString(reader.ReadBytes(32)).TrimEnd('\0');

            var positions = new float[2, 3];
            var axes = new float[3, 3];

            // The two rows of Positions are not adjacent in the record: row 0 comes before the
            // axes and row 1 comes after them.
            for (var i = 0; i < 3; i++)
            {
                positions[0, i] = reader.ReadSingle();
            }

            for (var x = 0; x < 3; x++)
            {
                for (var y = 0; y < 3; y++)
                {
                    axes[x, y] = reader.ReadSingle();
                }
            }

            for (var i = 0; i < 3; i++)
            {
                positions[1, i] = reader.ReadSingle();
            }

            // These four bytes are stored as read and written back unchanged by GetBytes.
            var bytes = reader.ReadBytes(4);

            return new Hitbox(name, positions, axes, bytes);
        }

        public byte[] GetBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            var nameBytes = Encoding.ASCII.GetBytes(this.Name.PadRight(32, '\0'));
            // A name over 32 characters would break the fixed 96-byte record, so it is refused.
            if (nameBytes.Length != 32)
            {
                throw new InvalidOperationException("A hitboxe's name cannot be longer than 32 bytes!");
            }

            writer.Write(nameBytes);

            for (var i = 0; i < 3; i++)
            {
                writer.Write(this.Positions[0, i]);
            }

            for (var x = 0; x < 3; x++)
            {
                for (var y = 0; y < 3; y++)
                {
                    writer.Write(this.Axes[x, y]);
                }
            }

            for (var i = 0; i < 3; i++)
            {
                writer.Write(this.Positions[1, i]);
            }

            // Bytes is written whole, so it must hold exactly four bytes to keep the record at 96
            // bytes.
            writer.Write(this.Bytes);

            return stream.ToArray();
        }
    }
}
