/*
 * Reads and writes strings as a 32-bit byte count followed by Windows-1252 bytes, the form used in
 * the record table and the string table.
 */
using System.Text;
using System.IO;

namespace TQ.ArzLib
{
    public static class Extensions
    {
        public static string ReadLengthString(this BinaryReader reader)
        {
            int length = reader.ReadInt32();

            return Encoding.GetEncoding(1252).GetString(reader.ReadBytes(length));
        }

        public static void WriteLengthString(this BinaryWriter writer, string s)
        {
            var bytes = Encoding.GetEncoding(1252).GetBytes(s);

            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
