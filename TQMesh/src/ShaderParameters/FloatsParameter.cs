/*
 * Holds a shader parameter of one to three floats and writes it as a length-prefixed ASCII name,
 * an int32 type code picked by the value count, then the values as 4-byte floats. Parse reads back
 * only the values.
 */
using System;
using System.IO;
using System.Text;

namespace TQ.Mesh.ShaderParameters
{
    public class FloatsParameter : ShaderParameter
    {
        public FloatsParameter(float[] values)
        {
            this.Values = values;
        }

        public float[] Values { get; set; }

        internal static FloatsParameter Parse(BinaryReader reader, int floatCount)
        {
            // Reads exactly floatCount floats, so the reader must already be positioned at the
            // first value.
            var values = new float[floatCount];
            for (var i = 0; i < values.Length; i++)
                values[i] = reader.ReadSingle();
            return new FloatsParameter(values);
        }

        public override byte[] GetBytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var nameBytes = Encoding.ASCII.GetBytes(this.Name);
            w.Write(nameBytes.Length);
            w.Write(nameBytes);
            var count = this.Values.Length;
            // Two values give float2, for 4 + name length + 4 + 8 bytes in all. Zero or more than
            // three values throw before any value is written.
            switch (count)
            {
                case 1: w.Write((int)ShaderFieldType.float1); break;
                case 2: w.Write((int)ShaderFieldType.float2); break;
                case 3: w.Write((int)ShaderFieldType.float3); break;
                default: throw new InvalidOperationException("Floatsparameter can only have 1, 2 or 3 values!");
            }
            foreach (var value in this.Values)
                w.Write(value);
            return ms.ToArray();
        }
    }
}
