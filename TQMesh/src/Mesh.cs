/*
 * Reads and writes a mesh file: the bytes "MSH", a version byte, then a run of sections. Each
 * section is framed as a 32-bit id, a 32-bit length and that many payload bytes. Parse walks the
 * sections and either sends each payload to a section parser by id or keeps it as raw bytes, then
 * passes everything to the constructor. GetBytes goes the other way, writing one section for each
 * set property. Ids not in the switch are read past and dropped, and a later section with the same
 * id replaces an earlier one.
 */
namespace TQ.Mesh
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class Mesh
    {
        /// <summary>
        /// These three magic bytes are checked by Parse and written first by GetBytes; the version
        /// byte follows them.
        /// </summary>
        private static readonly byte[] Header = { (byte)'M', (byte)'S', (byte)'H' };

        // Sections
        private const int MIFId = 0x0;
        /// <summary>
        /// Sections 2, 9 and 12 are not decoded; their payloads are kept in these public byte
        /// arrays and written back unchanged.
        /// </summary>
        public byte[] Section2;
        private const int Section2Id = 0x2;
        private const int TextDataId = 0x3;
        private const int VertexId = 0x4;
        private const int TriangleId = 0x5;
        private const int BoneId = 0x6;
        private const int ShaderId = 0x7;
        private const int HitboxId = 0x8;
        public byte[] Section9;
        private const int Section9Id = 0x9;
        private const int ExtentsId = 0xa;
        private const int ShortsId = 0xb;
        public byte[] Section12;
        private const int Section12Id = 0xc;
        private const int StringsId = 0xd;

        /// <summary>
        /// Every argument is optional; a null argument leaves its section out of the GetBytes
        /// output, and the version defaults to 11.
        /// </summary>
        public Mesh(
            byte version = 11,
            string mif = null,
            byte[] section2 = null,
            TextData textData = null,
            VertexArray vertices = null,
            short[,] triangles = null,
            DrawCall[] drawCalls = null,
            Bone[] bones = null,
            Shader[] shaders = null,
            Hitbox[] hitboxes = null,
            byte[] section9 = null,
            float[,] extents = null,
            short[,] shorts = null,
            byte[] section12 = null,
            string[] strings = null)
        {
            this.Version = version;
            this.MIF = mif;
            this.Section2 = section2;
            this.TextData = textData;
            this.Vertices = vertices;
            this.Triangles = triangles;
            this.DrawCalls = drawCalls;
            this.Bones = bones;
            this.Shaders = shaders;
            this.Hitboxes = hitboxes;
            this.Section9 = section9;
            this.Extents = extents;
            this.Shorts = shorts;
            this.Section12 = section12;
            this.Strings = strings;
        }

        public byte Version { get; set; }

        public string MIF { get; set; }

        public TextData TextData { get; set; }

        public VertexArray Vertices { get; set; }

        public short[,] Triangles { get; set; }

        public DrawCall[] DrawCalls { get; set; }

        public Bone[] Bones { get; set; }

        public Shader[] Shaders { get; set; }

        public Hitbox[] Hitboxes { get; set; }

        public float[,] Extents { get; set; }

        public short[,] Shorts { get; set; }

        public string[] Strings { get; set; }

        public static Mesh Parse(byte[] buffer, int offset = 0, int length = -1)
        {
            // Header
            for (var i = 0; i < Header.Length; i++)
            {
                // Any mismatch in the first three bytes throws before anything else is read.
                if (buffer[offset + i] != Header[i])
                {
                    throw new ArgumentException("File-header doesn't match!");
                }
            }

            // From here offset points at the version byte, and after the increment below it points
            // at the first section header.
            offset += Header.Length;

            // Version
            var version = buffer[offset];
            offset++;

            string mif = null;
            byte[] section2 = null;
            TextData textData = null;
            VertexArray vertices = null;
            short[,] triangles = null;
            DrawCall[] drawCalls = null;
            Bone[] bones = null;
            Shader[] shaders = null;
            Hitbox[] hitboxes = null;
            byte[] section9 = null;
            float[,] extents = null;
            short[,] shorts = null;
            byte[] section12 = null;
            string[] strings = null;

            // Example: a 100-byte buffer at offset 0 with no length gives a stream over bytes 4 to
            // 99; passing length 100 instead gives 100 - 4 = 96 bytes as well.
            if (length < 0)
            {
                length = buffer.Length - offset;
            }
            else
            {
                // The given length counts the header and version byte skipped above.
                length -= Header.Length + 1;
            }

            var stream = new MemoryStream(buffer, offset, length);
            var reader = new BinaryReader(stream);

            // With 96 bytes the loop stops once Position reaches 95. If 2 to 7 bytes remain, the
            // 8-byte frame header cannot be read and ReadInt32 throws EndOfStreamException.
            while (stream.Position < stream.Length - 1) // There's always a single trailing NULL byte at the end
            {
                // Each frame begins with an 8-byte header: the section id, then the payload
                // length.
                var sectionId = reader.ReadInt32();
                var sectionLength = reader.ReadInt32();
                // The payload read is clamped to what is left, so a length past the end yields a
                // shorter payload instead of an exception; a negative length makes ReadBytes
                // throw.
                var sectionBytes = reader.ReadBytes((int)Math.Min(sectionLength, stream.Length - stream.Position));

                switch (sectionId)
                {
                    case MIFId:
                        mif = ParseMIF(sectionBytes);
                        break;
                    case Section2Id:
                        section2 = sectionBytes;
                        break;
                    case TextDataId:
                        textData = TextData.Parse(sectionBytes);
                        break;
                    case VertexId:
                        vertices = VertexArray.Parse(sectionBytes);
                        break;
                    case TriangleId:
                        // The extended draw-call layout is used only when the version byte is 11.
                        ParseTriangleDrawCalls(sectionBytes, out triangles, out drawCalls, 0, version == ShortsId);
                        break;
                    case BoneId:
                        bones = Bone.ParseMany(sectionBytes);
                        break;
                    case ShaderId:
                        shaders = Shader.ParseMany(sectionBytes);
                        break;
                    case HitboxId:
                        hitboxes = Hitbox.ParseMany(sectionBytes);
                        break;
                    case Section9Id:
                        section9 = sectionBytes;
                        break;
                    case ExtentsId:
                        extents = ParseExtents(sectionBytes);
                        break;
                    case ShortsId:
                        shorts = ParseShorts(sectionBytes);
                        break;
                    case Section12Id:
                        section12 = sectionBytes;
                        break;
                    case StringsId:
                        strings = ParseStrings(sectionBytes);
                        break;
                }
            }

            // Any section that never appeared stays null in the new mesh.
            return new Mesh(
                version,
                mif,
                section2,
                textData,
                vertices,
                triangles,
                drawCalls,
                bones,
                shaders,
                hitboxes,
                section9,
                extents,
                shorts,
                section12,
                strings);
        }

        /// <summary>
        /// Section 0xb holds a 32-bit count followed by that many rows of three 16-bit values, 6
        /// bytes per row.
        /// </summary>
        private static short[,] ParseShorts(byte[] buffer, int offset = 0)
        {
            // The offset is applied by seeking rather than by a windowed stream, so the bound
            // check below measures from the count to the end of the whole buffer.
            var reader = new BinaryReader(new MemoryStream(buffer));
            reader.BaseStream.Position = offset;

            var shortCount = reader.ReadInt32();
            // For example, with 60 bytes left after the count at most 10 rows are accepted, and a
            // larger count throws.
            if (shortCount < 0 || shortCount > (reader.BaseStream.Length - reader.BaseStream.Position) / 6)
            {
                throw new InvalidDataException("Shorts count exceeds the section length.");
            }

            var shorts = new short[shortCount, 3];
            for (var i = 0; i < shortCount; i++)
            {
                shorts[i, 0] = reader.ReadInt16();
                shorts[i, 1] = reader.ReadInt16();
                shorts[i, 2] = reader.ReadInt16();
            }

            return shorts;
        }

        private static string[] ParseStrings(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer));
            reader.BaseStream.Position = offset;

            var stringCount = reader.ReadInt32();
            // Each string needs at least its 4-byte length prefix, which sets the upper bound on
            // the count.
            if (stringCount < 0 || stringCount > (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(int))
            {
                throw new InvalidDataException("String count exceeds the section length.");
            }

            var strings = new string[stringCount];
            for (var i = 0; i < stringCount; i++)
            {
                var stringLength = reader.ReadInt32();
                // The string length is clamped to the bytes left, so a length that is too large
                // truncates the string instead of throwing.
                strings[i] = Encoding.ASCII.GetString(reader.ReadBytes((int)Math.Min(stringLength, reader.BaseStream.Length - reader.BaseStream.Position)));
            }

            return strings;
        }

        /// <summary>
        /// The six floats fill column 0 (extents[0..2,0]) first and then column 1, the same order
        /// BytesFromExtents writes; fewer than 24 bytes makes ReadSingle throw.
        /// </summary>
        private static float[,] ParseExtents(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            var extents = new float[3, 2];

            for (var i = 0; i < 2; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    extents[j, i] = reader.ReadSingle();
                }
            }

            return extents;
        }

        /// <summary>
        /// Section 5 holds a triangle count, a draw-call count, the triangles as three 16-bit
        /// indices each, and then the draw calls filling the rest of the payload.
        /// </summary>
        private static void ParseTriangleDrawCalls(byte[] buffer, out short[,] triangles, out DrawCall[] drawCalls, int offset = 0, bool extended = false)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));

            var indexGroupSize = reader.ReadInt32();
            var drawCallCount = reader.ReadInt32();

            // This is the position in buffer just after the two counts, used below to find where
            // the draw calls begin.
            var read = offset + 8;

            if (indexGroupSize < 0 || indexGroupSize > (reader.BaseStream.Length - reader.BaseStream.Position) / 6)
            {
                throw new InvalidDataException("Triangle count exceeds the section length.");
            }

            // Triangles
            triangles = new short[indexGroupSize, 3];

            // triangles.Length counts every element, so dividing by 3 gives indexGroupSize rows.
            for (var i = 0; i < triangles.Length / 3; i++)
            {
                triangles[i, 0] = reader.ReadInt16();
                triangles[i, 1] = reader.ReadInt16();
                triangles[i, 2] = reader.ReadInt16();
            }

            // Draw calls
            var start = read + (6 * indexGroupSize);
            var drawCallBytes = reader.ReadBytes(buffer.Length - start);

            // The count comes from the header read above, and DrawCall.ParseMany checks it against
            // the remaining bytes.
            drawCalls = DrawCall.ParseMany(drawCallBytes, drawCallCount, extended);
        }

        /// <summary>
        /// Section 0 holds a 32-bit length followed by that many ASCII bytes, with the read clamped
        /// to the payload.
        /// </summary>
        private static string ParseMIF(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            var stringSize = reader.ReadInt32();
            return Encoding.ASCII.GetString(reader.ReadBytes((int)Math.Min(stringSize, reader.BaseStream.Length - reader.BaseStream.Position)));
        }

        /// <summary>
        /// Writes only the sections whose properties are set, in ascending id order; no trailing
        /// byte is added.
        /// </summary>
        public byte[] GetBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            // The version is written straight after the header with no length field, which matches
            // how Parse reads it.
            writer.Write(Header);
            writer.Write(this.Version);

            if (this.MIF != null)
            {
                writer.Write(MIFId);

                // The section length also counts the 4-byte inner length: "abc" gives a section
                // length of 7 and an inner length of 3, which ParseMIF reads back.
                var mifBytes = Encoding.ASCII.GetBytes(this.MIF);
                writer.Write(mifBytes.Length + 4);
                writer.Write(mifBytes.Length);
                writer.Write(mifBytes);
            }

            if (this.Section2 != null)
            {
                writer.Write(Section2Id);
                writer.Write(this.Section2.Length);
                writer.Write(this.Section2);
            }

            if (this.TextData != null)
            {
                writer.Write(TextDataId);

                // Each section's length is taken from its serialized payload, so the frame always
                // matches the bytes that follow it.
                var textDataBytes = this.TextData.GetBytes();
                writer.Write(textDataBytes.Length);
                writer.Write(textDataBytes);
            }

            if (this.Vertices != null)
            {
                writer.Write(VertexId);

                var verticesBytes = this.Vertices.GetBytes();
                writer.Write(verticesBytes.Length);
                writer.Write(verticesBytes);
            }

            // Triangles and draw calls share one section, so it is written when either is set, and
            // the missing one is counted as zero in its header.
            if (this.Triangles != null || this.DrawCalls != null)
            {
                writer.Write(TriangleId);

                var triangleBytes = this.BytesFromTrianglesAndDrawCalls();
                writer.Write(triangleBytes.Length);
                writer.Write(triangleBytes);
            }

            if (this.Bones != null)
            {
                writer.Write(BoneId);

                var boneBytes = this.Bones.GetBytes();
                writer.Write(boneBytes.Length);
                writer.Write(boneBytes);
            }

            if (this.Shaders != null)
            {
                writer.Write(ShaderId);

                var shaderBytes = this.Shaders.GetBytes();
                writer.Write(shaderBytes.Length);
                writer.Write(shaderBytes);
            }

            if (this.Hitboxes != null)
            {
                writer.Write(HitboxId);

                var hitboxBytes = this.Hitboxes.GetBytes();
                writer.Write(hitboxBytes.Length);
                writer.Write(hitboxBytes);
            }

            if (this.Section9 != null)
            {
                writer.Write(Section9Id);
                writer.Write(this.Section9.Length);
                writer.Write(this.Section9);
            }

            if (this.Extents != null)
            {
                writer.Write(ExtentsId);

                var extentBytes = this.BytesFromExtents();

                writer.Write(extentBytes.Length);
                writer.Write(extentBytes);
            }

            if (this.Shorts != null)
            {
                writer.Write(ShortsId);

                var shortBytes = this.BytesFromShorts();

                writer.Write(shortBytes.Length);
                writer.Write(shortBytes);
            }

            if (this.Section12 != null)
            {
                writer.Write(Section12Id);
                writer.Write(this.Section12.Length);
                writer.Write(this.Section12);
            }

            if (this.Strings != null)
            {
                writer.Write(StringsId);

                var stringBytes = this.BytesFromStrings();

                writer.Write(stringBytes.Length);
                writer.Write(stringBytes);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Extents must be at least 3×2; the 24 bytes are column 0 first and then column 1.
        /// </summary>
        private byte[] BytesFromExtents()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            for (var i = 0; i < 2; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    writer.Write(this.Extents[j, i]);
                }
            }

            return stream.ToArray();
        }

        private byte[] BytesFromStrings()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            // The count comes first, then each string as a 32-bit byte length and its ASCII bytes,
            // the layout ParseStrings reads.
            writer.Write(this.Strings.Length);
            foreach (var stringBytes in this.Strings.Select(s => Encoding.ASCII.GetBytes(s)))
            {
                writer.Write(stringBytes.Length);
                writer.Write(stringBytes);
            }

            return stream.ToArray();
        }

        private byte[] BytesFromTrianglesAndDrawCalls()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            // GetLength(0) is the row count, and each row is written as three 16-bit indices to
            // match ParseTriangleDrawCalls.
            var indexGroupSize = this.Triangles != null ? this.Triangles.GetLength(0) : 0;
            var drawCallCount = this.DrawCalls != null ? this.DrawCalls.Length : 0;
            writer.Write(indexGroupSize);
            writer.Write(drawCallCount);

            // Triangles
            if (this.Triangles != null)
            {
                for (var i = 0; i < indexGroupSize; i++)
                {
                    writer.Write(this.Triangles[i, 0]);
                    writer.Write(this.Triangles[i, 1]);
                    writer.Write(this.Triangles[i, 2]);
                }
            }

            // Draw Calls
            if (this.DrawCalls != null)
            {
                // Draw calls follow the triangles with no count of their own, because
                // drawCallCount is in the header written above.
                writer.Write(this.DrawCalls.GetBytes());
            }

            return stream.ToArray();
        }

        private byte[] BytesFromShorts()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            // Only the row count is written and every element of each row follows it, so
            // ParseShorts reads this back correctly only when the second dimension is 3.
            writer.Write(this.Shorts.GetLength(0));

            var array = this.Shorts;
            var upperDim0 = array.GetUpperBound(0);
            var upperDim1 = array.GetUpperBound(1);
            for (int i = array.GetLowerBound(0); i <= upperDim0; ++i)
            {
                for (var j = array.GetLowerBound(1); j <= upperDim1; ++j)
                {
                    writer.Write(array[i, j]);
                }
            }

            return stream.ToArray();
        }
    }
}
