/*
 * Record-table entry that locates one record's compressed data and names it by string-table index.
 * ReadMany parses entries in the layout ArzWriter.WriteRecordInfo produces.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace TQ.ArzLib
{
    public class RecordInfo
    {
        /// <summary>
        /// Byte position of the compressed data, measured from the end of the 24-byte header.
        /// </summary>
        public int Offset { get; set; }
        public int CompressedSize { get; set; }
        public int IdIndex { get; set; }
        public string Type { get; set; }
        public DateTime Modified { get; set; }

        public static IEnumerable<RecordInfo> ParseMany(byte[] buffer, int count)
        {
            var ms = new MemoryStream(buffer);
            return ReadMany(ms, count);
        }

        public static IEnumerable<RecordInfo> ReadMany(Stream stream, int count)
        {
            var reader = new BinaryReader(stream, Encoding.GetEncoding(1252));

            for (int i = 0; i < count; ++i)
            {
                // Object initializer members run in textual order, so these reads follow the
                // stored field order.
                yield return new RecordInfo()
                {
                    IdIndex = reader.ReadInt32(),
                    Type = reader.ReadLengthString(),
                    Offset = reader.ReadInt32(),
                    CompressedSize = reader.ReadInt32(),
                    Modified = DateTime.FromFileTime(reader.ReadInt64()),
                };
            }
        }
    }
}
