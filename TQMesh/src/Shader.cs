/*
 * Reads and writes shader entries, each a length-prefixed ASCII file name followed by a
 * count-prefixed list of parameters. Entries vary in length, so ParseMany reads them one after
 * another from one reader. Each entry's parameters are then parsed in turn by
 * ShaderParameter.Parse from that same reader.
 */
namespace TQ.Mesh
{
    using System;
    using System.IO;
    using System.Text;

    public class Shader
    {
        public Shader(string fileName, ShaderParameter[] parameters)
        {
            this.FileName = fileName;
            this.Parameters = parameters;
        }

        public string FileName { get; set; }

        public ShaderParameter[] Parameters { get; set; }

        public int Type { get; set; }

        public static Shader[] ParseMany(byte[] buffer, int offset = 0)
        {
            var reader = new BinaryReader(new MemoryStream(buffer, offset, buffer.Length - offset));

            var shaderCount = reader.ReadInt32();
            // Each shader needs at least 8 bytes, its name length and its parameter count, which
            // caps the count.
            if (shaderCount < 0 || shaderCount > (reader.BaseStream.Length - reader.BaseStream.Position) / 8)
            {
                throw new InvalidDataException("Shader count exceeds the section length.");
            }

            var shaders = new Shader[shaderCount];

            for (var i = 0; i < shaders.Length; i++)
            {
                shaders[i] = Parse(reader);
            }

            return shaders;
        }

        private static Shader Parse(BinaryReader reader)
        {
            var fileNameLength = reader.ReadInt32();
            // The name length is clamped to the bytes left, and a negative length makes ReadBytes
            // throw.
            var fileName = Encoding.ASCII.GetString(reader.ReadBytes((int)Math.Min(fileNameLength, reader.BaseStream.Length - reader.BaseStream.Position)));

            var parameterCount = reader.ReadInt32();
            // Each parameter needs at least a 4-byte name length and a 4-byte type id.
            if (parameterCount < 0 || parameterCount > (reader.BaseStream.Length - reader.BaseStream.Position) / 8)
            {
                throw new InvalidDataException("Shader parameter count exceeds the section length.");
            }

            var parameters = new ShaderParameter[parameterCount];

            for (var i = 0; i < parameters.Length; i++)
            {
                parameters[i] = ShaderParameter.Parse(reader);
            }

            return new Shader(fileName, parameters);
        }

        public byte[] GetBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            // Shader name
            var fileNameBytes = Encoding.ASCII.GetBytes(this.FileName);
            writer.Write(fileNameBytes.Length);
            writer.Write(fileNameBytes);

            // The parameter-array overload writes the count before the parameters, which matches
            // what Parse reads.
            writer.Write(this.Parameters.GetBytes());

            return stream.ToArray();
        }
    }
}
