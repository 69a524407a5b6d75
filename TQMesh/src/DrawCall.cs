/*
 * Holds one draw call: a shader index, a face range and a bone map, plus a sub-shader index and a
 * 3×2 extents array in the extended form. Mesh reads these records from the bytes after the
 * triangles in the triangle section. ParseMany gets the count from that section's header and the
 * extended flag from the mesh version. Records vary in length, so they are read one after another
 * from a single shared reader. GetBytes writes the extended fields only when SubShader has a
 * value.
 */
namespace TQ.Mesh
{
    using System.IO;

    public class DrawCall
    {
        public DrawCall(int shader, int startFace, int faceCount, int[] boneMap, int? subShader = null, float[,] extents = null)
        {
            this.Shader = shader;
            this.StartFace = startFace;
            this.FaceCount = faceCount;
            this.BoneMap = boneMap;
            this.SubShader = subShader;
            this.Extents = extents;
        }

        public int Shader { get; set; }

        public int StartFace { get; set; }

        public int FaceCount { get; set; }

        public int? SubShader { get; set; }

        private float[,] Extents { get; set; }

        public int[] BoneMap { get; set; }

        /// <summary>
        /// A draw call is extended exactly when SubShader is set, so setting a sub-shader also
        /// requires Extents to be set before GetBytes is called.
        /// </summary>
        public bool Extended
        {
            get
            {
                return this.SubShader.HasValue;
            }
        }

        internal static DrawCall[] ParseMany(byte[] buffer, int drawCallCount, bool extended = false, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            // The smallest record is 16 bytes: three integers plus the bone-map length, with an
            // empty map and no extended fields.
            if (drawCallCount < 0 || drawCallCount > (reader.BaseStream.Length - reader.BaseStream.Position) / 16)
            {
                throw new InvalidDataException("Draw call count exceeds the section length.");
            }

            var drawCalls = new DrawCall[drawCallCount];

            for (var i = 0; i < drawCalls.Length; i++)
            {
                drawCalls[i] = Parse(reader, extended);
            }

            return drawCalls;
        }

        private static DrawCall Parse(BinaryReader reader, bool extended = false)
        {
            var shader = reader.ReadInt32();
            var startFace = reader.ReadInt32();
            var faceCount = reader.ReadInt32();

            int? subShader = null;
            float[,] extents = null;
            if (extended)
            {
                subShader = reader.ReadInt32();
                extents = new float[3, 2];
                // The six extent floats fill column 0 (extents[0..2,0]) first and then column 1;
                // GetBytes uses the same order.
                for (var x = 0; x < 2; x++)
                {
                    for (var y = 0; y < 3; y++)
                    {
                        extents[y, x] = reader.ReadSingle();
                    }
                }
            }

            var boneMapLength = reader.ReadInt32();
            // Each bone index takes 4 bytes, so the map can be no longer than the remaining bytes
            // divided by four.
            if (boneMapLength < 0 || boneMapLength > (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(int))
            {
                throw new InvalidDataException("Bone map length exceeds the section length.");
            }

            var boneMap = new int[boneMapLength];
            for (var i = 0; i < boneMap.Length; i++)
            {
                boneMap[i] = reader.ReadInt32();
            }

            return new DrawCall(shader, startFace, faceCount, boneMap, subShader, extents);
        }

        public byte[] GetBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            writer.Write(this.Shader);
            writer.Write(this.StartFace);
            writer.Write(this.FaceCount);
            // The layout is 12 bytes of integers, then 28 extended bytes (the sub-shader and six
            // floats) if extended, then a 4-byte map length and 4 bytes per index. For example, an
            // extended call with 2 bones gives 12 + 28 + 4 + 8 = 52 bytes.
            if (this.Extended)
            {
                writer.Write(this.SubShader.Value);
                for (var x = 0; x < 2; x++)
                {
                    for (var y = 0; y < 3; y++)
                    {
                        writer.Write(this.Extents[y, x]);
                    }
                }
            }

            writer.Write(this.BoneMap.Length);

            foreach (var boneIndex in this.BoneMap)
            {
                writer.Write(boneIndex);
            }

            return stream.ToArray();
        }
    }
}
