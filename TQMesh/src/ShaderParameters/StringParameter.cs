/*
 * Holds a shader parameter with an ASCII text value, read as an int32 byte count and then that
 * many bytes, and written in the same form after the name and the String type code.
 */
using System;
using System.IO;
using System.Text;

namespace TQ.Mesh.ShaderParameters
{
    public class StringParameter : ShaderParameter
    {
        public StringParameter(string value)
        {
            this.Value = value;
        }

        public string Value { get; set; }

        internal static StringParameter Parse(BinaryReader reader)
        {
            var valueLength = reader.ReadInt32();
            return new StringParameter(Encoding.ASCII.GetString(reader.ReadBytes(valueLength)));
        }

        public override byte[] GetBytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var nameBytes = Encoding.ASCII.GetBytes(this.Name);
            w.Write(nameBytes.Length);
            w.Write(nameBytes);
            w.Write((int)ShaderFieldType.String);
            // ASCII gives one byte per character, so the length written here matches the count
            // Parse reads back.
            var valueBytes = Encoding.ASCII.GetBytes(this.Value);
            w.Write(valueBytes.Length);
            w.Write(valueBytes);
            return ms.ToArray();
        }
    }
}
