/*
 * Reads and writes a single vertex whose byte layout is set at run time by an ordered list of
 * chunk ids. CalculateBinaryLength, Parse and GetBytes walk the same list in the same order, so
 * the length computed for a list equals the bytes Parse consumes and GetBytes emits for it. Chunks
 * not in the list leave their property null. Unknown ids throw ArgumentException in all three
 * methods.
 */
namespace TQ.Mesh
{
    using System;
    using System.IO;

    public class Vertex
    {
        /// <summary>
        /// Ids 7 through 13 are not accepted by any method here and throw.
        /// </summary>
        public const int PositionId = 0x0;
        public const int NormalId = 0x1;
        public const int TangentId = 0x2;
        public const int BitangentId = 0x3;
        public const int UVId = 0x4;
        public const int WeightsId = 0x5;    
        public const int BonesId = 0x6;
        public const int BytesId = 0xe;

        public float[] Position { get; set; }

        public float[] Normal { get; set; }

        public float[] Tangent { get; set; }

        public float[] Bitangent { get; set; }

        public float[] UV { get; set; }

        public float[] Weights { get; set; }

        /// <summary>
        /// Bones and Bytes each hold four single bytes per vertex when their chunk is in the
        /// layout.
        /// </summary>
        public byte[] Bones { get; set; }

        public byte[] Bytes { get; set; }

        /// <summary>
        /// Calculates the length (in bytes) that the given order of vertex sections would occupy.
        /// </summary>
        /// <param name="chunks">The chunks.</param>
        /// <returns>The calculated length.</returns>
        /// <exception cref="System.ArgumentException">Unknown chunk id: " + chunk</exception>
        public static int CalculateBinaryLength(int[] chunks)
        {
            // Example: the list {PositionId, NormalId, UVId, BonesId} gives 12 + 12 + 8 + 4 = 36
            // bytes. An empty list gives 0, and a repeated id is counted each time it appears.
            var length = 0;
            foreach (var chunk in chunks)
            {
                switch (chunk)
                {
                    case PositionId:
                        // Position, normal, tangent and bitangent are three floats each, 12 bytes.
                        length += 3 * sizeof(float);
                        break;
                    case NormalId:
                        length += 3 * sizeof(float);
                        break;
                    case TangentId:
                        length += 3 * sizeof(float);
                        break;
                    case BitangentId:
                        length += 3 * sizeof(float);
                        break;
                    case UVId:
                        length += 2 * sizeof(float);
                        break;
                    // Weights takes four floats, 16 bytes, while Bones and Bytes take four single
                    // bytes each.
                    case WeightsId:
                        length += 4 * sizeof(float);
                        break;
                    case BonesId:
                        length += 4 * sizeof(byte);
                        break;
                    case BytesId:
                        length += 4 * sizeof(byte);
                        break;
                    default:
                        throw new ArgumentException("Unknown chunk id: " + chunk);
                }
            }

            // The result is the number of bytes one vertex takes in that layout.
            return length;
        }

        /// <summary>
        /// Parses the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="chunks">The chunks.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>The parsed Vertex.</returns>
        /// <exception cref="System.ArgumentException">Unknown chunk id: " + chunk</exception>
        public static Vertex Parse(byte[] buffer, int[] chunks, int offset = 0)
        {
            // Parse reads only as many bytes as the list needs and ignores the rest, so reading
            // consecutive vertices from one buffer means advancing offset by
            // CalculateBinaryLength(chunks) each time.
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));
            var vertex = new Vertex();

            // A repeated id reads its data again and replaces the earlier array, so only the last
            // occurrence is kept.
            foreach (var chunk in chunks)
            {
                switch (chunk)
                {
                    case PositionId:
                        {
                            vertex.Position = new float[3];
                            for (var i = 0; i < 3; i++)
                            {
                                vertex.Position[i] = reader.ReadSingle();
                            }

                            break;
                        }

                    case NormalId:
                        {
                            vertex.Normal = new float[3];
                            for (var i = 0; i < 3; i++)
                            {
                                vertex.Normal[i] = reader.ReadSingle();
                            }

                            break;
                        }

                    case TangentId:
                        {
                            vertex.Tangent = new float[3];
                            for (var i = 0; i < 3; i++)
                            {
                                vertex.Tangent[i] = reader.ReadSingle();
                            }

                            break;
                        }

                    case BitangentId:
                        {
                            vertex.Bitangent = new float[3];
                            for (var i = 0; i < 3; i++)
                            {
                                vertex.Bitangent[i] = reader.ReadSingle();
                            }

                            break;
                        }

                    case UVId:
                        {
                            vertex.UV = new float[2];
                            for (var i = 0; i < 2; i++)
                            {
                                vertex.UV[i] = reader.ReadSingle();
                            }

                            break;
                        }

                    case WeightsId:
                        {
                            vertex.Weights = new float[4];
                            for (var i = 0; i < 4; i++)
                            {
                                vertex.Weights[i] = reader.ReadSingle();
                            }

                            break;
                        }

                    case BonesId:
                        // At the end of the buffer, ReadBytes returns fewer than four bytes
                        // instead of throwing, unlike ReadSingle above.
                        vertex.Bones = reader.ReadBytes(4);
                        break;

                    case BytesId:
                        vertex.Bytes = reader.ReadBytes(4);
                        break;

                    default:
                        // Throwing here stops parsing partway, so an unknown id anywhere in the
                        // list fails the vertex even after earlier chunks were read.
                        throw new ArgumentException("Unknown chunk id: " + chunk);
                }
            }

            // Properties for chunks missing from the list stay null, so GetBytes on this vertex
            // works only with lists that name chunks it has set.
            return vertex;
        }

        /// <summary>
        /// Returns a byte-array of all vertex sections in the given order.
        /// </summary>
        /// <param name="chunks">The chunks.</param>
        /// <exception cref="System.ArgumentException">Unknown chunk id: " + chunk</exception>
        /// <returns>The byte-array.</returns>
        public byte[] GetBytes(int[] chunks)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            // Every id in the list needs its property set with at least the listed number of
            // elements, for example two floats for UV; chunks absent from the list are not written
            // even if they are set.
            foreach (var chunk in chunks)
            {
                switch (chunk)
                {
                    case PositionId:
                        for (var i = 0; i < 3; i++)
                        {
                            writer.Write(this.Position[i]);
                        }

                        break;

                    case NormalId:
                        for (var i = 0; i < 3; i++)
                        {
                            writer.Write(this.Normal[i]);
                        }

                        break;

                    case TangentId:
                        for (var i = 0; i < 3; i++)
                        {
                            writer.Write(this.Tangent[i]);
                        }

                        break;

                    case BitangentId:
                        for (var i = 0; i < 3; i++)
                        {
                            writer.Write(this.Bitangent[i]);
                        }

                        break;

                    case UVId:
                        for (var i = 0; i < 2; i++)
                        {
                            writer.Write(this.UV[i]);
                        }

                        break;

                    case WeightsId:
                        for (var i = 0; i < 4; i++)
                        {
                            writer.Write(this.Weights[i]);
                        }

                        break;

                    case BonesId:
                        // Bones and Bytes are written one byte at a time, so exactly four bytes
                        // are output even if the array is longer.
                        for (var i = 0; i < 4; i++)
                        {
                            writer.Write(this.Bones[i]);
                        }

                        break;

                    case BytesId:
                        for (var i = 0; i < 4; i++)
                        {
                            writer.Write(this.Bytes[i]);
                        }

                        break;

                    default:
                        // As in Parse, an unknown id throws, discarding the chunks already written
                        // to the stream.
                        throw new ArgumentException("Unknows chunk id: " + chunk);
                }
            }

            return stream.ToArray();
        }
    }
}
