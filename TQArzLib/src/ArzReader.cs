/*
 * Reads an ARZ archive held entirely in memory. The constructor parses the 24-byte header and the
 * four checksums in the last 16 bytes. The other methods each open a new MemoryStream over Source,
 * so they can be called in any order. GetRecordInfo reads the record table and GetStrings reads
 * the string table. GetRecord combines them: it inflates a record's field data through
 * GetFieldInfo, then turns each FieldInfo into a Field whose key and string values are looked up
 * by index in the string table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace TQ.ArzLib
{
    public class ArzReader
    {
        /// <summary>
        /// Size of the fixed header, 4 bytes plus five 32-bit integers; record offsets in the
        /// record table are counted from its end.
        /// </summary>
        private const int HeaderSize = 24;

        public byte[] Header { get; private set; }
        public int RecordTableOffset { get; private set; }
        public int RecordTableSize { get; private set; }
        public int RecordTableLength { get; private set; }
        public int StringTableOffset { get; private set; }
        public int StringTableSize { get; private set; }
        public uint Checksum { get; private set; }
        public uint ChecksumStringTable { get; private set; }
        public uint ChecksumRecords { get; private set; }
        public uint ChecksumRecordTable { get; private set; }
        public byte[] Source { get; private set; }

        public ArzReader(byte[] source)
        {
            Source = source;

            var ms = new MemoryStream(source);
            var reader = new BinaryReader(ms);

            // Header layout in order: 4 bytes, record table offset, record table byte size, number
            // of records, string table offset, string table byte size.
            this.Header = reader.ReadBytes(4);
            this.RecordTableOffset = reader.ReadInt32();
            this.RecordTableSize = reader.ReadInt32();
            this.RecordTableLength = reader.ReadInt32();
            this.StringTableOffset = reader.ReadInt32();
            this.StringTableSize = reader.ReadInt32();

            // The last 16 bytes hold four Adler-32 values, in the order ArzWriter writes them:
            // whole file before them, string table, record data, record table.
            ms.Seek(-16, SeekOrigin.End);
            this.Checksum = reader.ReadUInt32();
            this.ChecksumStringTable = reader.ReadUInt32();
            this.ChecksumRecords = reader.ReadUInt32();
            this.ChecksumRecordTable = reader.ReadUInt32();
        }

        public static ArzReader FromFile(string path)
        {
            return new ArzReader(File.ReadAllBytes(path));
        }

        /// <summary>
        /// When fetching many records, pass a strings array read once from GetStrings; without it,
        /// each call reads and decodes the whole string table again before indexing it with
        /// IdIndex.
        /// </summary>
        public Record GetRecord(RecordInfo recordInfo, string[] strings = null)
        {
            if (strings == null)
                strings = GetStrings().ToArray();

            var record = new Record();
            record.Id = strings[recordInfo.IdIndex];
            record.Type = recordInfo.Type;
            record.Modified = recordInfo.Modified;

            // Fields keep the order in which they appear in the inflated record data.
            record.Fields = GetFieldInfo(recordInfo)
                .Select(x => GetField(x, strings))
                .ToArray();

            return record;
        }

        public Field GetField(FieldInfo fieldInfo, string[] strings = null)
        {
            if (strings == null)
                strings = GetStrings().ToArray();

            // Dispatch is on the exact runtime type, so a subclass of one of the four FieldInfo
            // types reaches the exception below; bool values become true when nonzero, so a stored
            // 2 reads as true.
            Type t = fieldInfo.GetType();

            if (t == typeof(Fields.BoolFieldInfo))
            {
                var fi = fieldInfo as Fields.BoolFieldInfo;

                return new Fields.BoolField()
                {
                    Key = strings[fi.KeyStringId],
                    Values = fi.IsNullFieldInfo() ? null : fi.Values.Select(x => x != 0).ToArray()
                };
            }
            else if (t == typeof(Fields.FloatFieldInfo))
            {
                var fi = fieldInfo as Fields.FloatFieldInfo;

                return new Fields.FloatField()
                {
                    Key = strings[fi.KeyStringId],
                    Values = fi.IsNullFieldInfo() ? null : fi.Values.ToArray()
                };
            }
            else if (t == typeof(Fields.IntFieldInfo))
            {
                var fi = fieldInfo as Fields.IntFieldInfo;

                return new Fields.IntField()
                {
                    Key = strings[fi.KeyStringId],
                    Values = fi.IsNullFieldInfo() ? null : fi.Values.ToArray()
                };
            }
            else if (t == typeof(Fields.StringFieldInfo))
            {
                var fi = fieldInfo as Fields.StringFieldInfo;

                return new Fields.StringField()
                {
                    Key = strings[fi.KeyStringId],
                    Values = fi.IsNullFieldInfo() ? null : fi.Values.Select(x => strings[x]).ToArray()
                };
            }

            throw new ArgumentException("Unknown Field Type: " + t);
        }

        /// <summary>
        /// Reads RecordTableLength entries starting at RecordTableOffset; entries are parsed only
        /// as the result is enumerated.
        /// </summary>
        public IEnumerable<RecordInfo> GetRecordInfo()
        {
            var ms = new MemoryStream(Source);
            ms.Seek(this.RecordTableOffset, SeekOrigin.Begin);

            return RecordInfo.ReadMany(ms, this.RecordTableLength);
        }

        /// <summary>
        /// The string table starts with its own 32-bit count, so StringTableSize is not needed to
        /// read it; parsing happens during enumeration.
        /// </summary>
        public IEnumerable<string> GetStrings()
        {
            var ms = new MemoryStream(Source);
            ms.Seek(this.StringTableOffset, SeekOrigin.Begin);

            return ReadStrings(ms);
        }

        /// <summary>
        /// Returns one record's stored zlib bytes unchanged; Offset is relative to the end of the
        /// header, hence the added 24.
        /// </summary>
        public byte[] GetCompressedRecordData(RecordInfo recordInfo)
        {
            var ms = new MemoryStream(Source);
            ms.Seek(recordInfo.Offset + HeaderSize, SeekOrigin.Begin);
            var reader = new BinaryReader(ms);

            return reader.ReadBytes(recordInfo.CompressedSize);
        }

        public IEnumerable<FieldInfo> GetFieldInfo(RecordInfo recordInfo)
        {
            var ms = new MemoryStream(Source);
            ms.Seek(recordInfo.Offset + HeaderSize, SeekOrigin.Begin);
            var reader = new BinaryReader(ms);
            // Skips the two-byte zlib header written by ZOutputStream, because DeflateStream reads
            // raw deflate data only.
            ms.Seek(2, SeekOrigin.Current);

            var inStream = new DeflateStream(new MemoryStream(reader.ReadBytes(recordInfo.CompressedSize - 2)), CompressionMode.Decompress);

            var outStream = new MemoryStream();
            byte[] chunk = new byte[1024];
            int len;
            // Inflates the whole record into memory in 1 KB chunks, then rewinds so ReadFields
            // starts at the first field.
            while ((len = inStream.Read(chunk, 0, chunk.Length)) > 0)
                outStream.Write(chunk, 0, len);
            outStream.Seek(0, SeekOrigin.Begin);

            // Calls the MemoryStream overload, which reads fields until the inflated data ends,
            // because records store no field count.
            return ReadFields(outStream);
        }

        #region Static Reading/Parsing

        /// <summary>
        /// Wraps buffer in a stream and parses it as a string table that starts at byte 0.
        /// </summary>
        public static IEnumerable<string> ParseStrings(byte[] buffer, int count)
        {
            var ms = new MemoryStream(buffer);
            return ReadStrings(ms);
        }

        /// <summary>
        /// Table layout is a 32-bit string count followed by that many length-prefixed Windows-1252
        /// strings; as an iterator, it reads nothing until enumeration starts.
        /// </summary>
        public static IEnumerable<string> ReadStrings(Stream stream)
        {
            var reader = new BinaryReader(stream, Encoding.GetEncoding(1252));

            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                yield return reader.ReadLengthString();
            }
        }

        /// <summary>
        /// Reads exactly count fields, for callers that know how many follow.
        /// </summary>
        public static IEnumerable<FieldInfo> ReadFields(Stream stream, int count)
        {
            var reader = new BinaryReader(stream);

            for (int i = 0; i < count; ++i)
            {
                yield return ReadField(reader);
            }
        }

        /// <summary>
        /// Reads fields back to back until Position reaches Length; a field cut short at the end
        /// makes BinaryReader throw EndOfStreamException.
        /// </summary>
        public static IEnumerable<FieldInfo> ReadFields(MemoryStream stream)
        {
            var reader = new BinaryReader(stream);

            while (stream.Position < stream.Length)
            {
                yield return ReadField(reader);
            }
        }

        public static FieldInfo ReadField(BinaryReader reader)
        {
            // Each field starts with a 16-bit type code; the type-specific Read then consumes the
            // count, key id and values.
            var fieldType = (FieldType)reader.ReadInt16();

            switch (fieldType)
            {
                case FieldType.Integer:
                    return Fields.IntFieldInfo.Read(reader);

                case FieldType.Float:
                    return Fields.FloatFieldInfo.Read(reader);

                case FieldType.String:
                    return Fields.StringFieldInfo.Read(reader);

                case FieldType.Boolean:
                    return Fields.BoolFieldInfo.Read(reader);
            }

            throw new InvalidDataException("Unknown Field Type!");
        }
        #endregion
    }
}
