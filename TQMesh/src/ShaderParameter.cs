/*
 * Base class for shader parameters. Parse reads a length-prefixed ASCII name and a 32-bit type id,
 * then hands the reader to the subclass parser chosen by that id.
 */
namespace TQ.Mesh
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;

    using TQ.Mesh.ShaderParameters;

    public abstract class ShaderParameter
    {
        public string Name { get; set; }

        internal static ShaderParameter Parse(BinaryReader reader)
        {
            var nameLength = reader.ReadInt32();
            var name = Encoding.ASCII.GetString(reader.ReadBytes((int)Math.Min(nameLength, reader.BaseStream.Length - reader.BaseStream.Position)));
            var type = reader.ReadInt32();

            ShaderParameter parameter;
            // Only ids 7 to 10 are accepted, and ids 8, 9 and 10 all go to FloatsParameter with
            // float counts 2, 3 and 1. Any other id throws, which aborts the whole shader section.
            switch (type)
            {
                case StringId:
                    parameter = StringParameter.Parse(reader);
                    break;
                case TwoFloatsId:
                    parameter = FloatsParameter.Parse(reader, 2);
                    break;
                case ThreeFloatsId:
                    parameter = FloatsParameter.Parse(reader, 3);
                    break;
                case FloatId:
                    parameter = FloatsParameter.Parse(reader, 1);
                    break;
                default:
                    throw new ArgumentException("Unknown parameter: " + name + " (" + type.ToString(CultureInfo.InvariantCulture) + ")");
            }

            // The name is set after the subclass has parsed its value, because the subclass
            // parsers receive only the reader.
            parameter.Name = name;

            return parameter;
        }

        public abstract byte[] GetBytes();

        protected const int StringId = 0x7;
        protected const int TwoFloatsId = 0x8;
        protected const int ThreeFloatsId = 0x9;
        protected const int FloatId = 0xa;
    }
}
