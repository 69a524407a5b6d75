/*
 * Builds a complete ARZ archive in memory and then copies it to the destination in one step.
 * WriteARZ passes each record through WriteRecord. WriteRecord interns the record id, field keys
 * and string values into a shared list and dictionary, serializes the fields with WriteField, and
 * appends the zlib-compressed bytes to the record data. The collected RecordInfo entries become
 * the record table, and the interned strings plus a signature become the string table. The file is
 * laid out as header, record data, record table, string table and four Adler-32 checksums.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace TQ.ArzLib
{
    public static class ArzWriter
    {
        /// <summary>
        /// 4 header bytes plus five 32-bit integers; record offsets in the table are relative to
        /// the end of this header.
        /// </summary>
        private const int HeaderSize = 24;

        public static void WriteARZ(Stream destination, IEnumerable<Record> records) { WriteARZ(destination, records, null, 1); }
        public static void WriteARZ(Stream destination, IEnumerable<Record> records, string sign = null, int compressionLevel = 1)
        {
            // Fixed 4 bytes written first; ArzReader exposes them as Header.
            var header = new byte[] { 0x04, 0x00, 0x03, 0x00 };
            int recordTableOffset = 0;
            int recordTableSize = 0;
            int recordTableLength = 0;
            int stringTableOffset = 0;
            int stringTableSize = 0;
            uint checksum;
            uint checksumStringTable;
            uint checksumRecords;
            uint checksumRecordTable;

            var recordData = new MemoryStream();
            var strings = new List<string>();
            // strings and stringIds together form the string table being built: strings[i] is the
            // text with id i, and stringIds maps text back to i, so each distinct string is stored
            // once.
            var stringIds = new Dictionary<string, int>();
            var recordInfos = new List<RecordInfo>();
            foreach (var record in records)
            {
                // Records must be written in sequence, because each RecordInfo.Offset is the
                // position in recordData where that record's compressed bytes begin.
                recordInfos.Add(WriteRecord(recordData, record, ref strings, ref stringIds, compressionLevel));
                ++recordTableLength;
            }

            var recordInfoData = new MemoryStream();
            WriteRecordInfo(recordInfoData, recordInfos);

            var stringDataStream = new MemoryStream();
            string sig = sign != null ? "Made with Dalraren's ArzLib;" + sign : "Made with Dalraren's ArzLib";
            // The signature is added after all record strings, so no record refers to its id; a
            // given sign is joined to it after a semicolon.
            stringIds.Add(sig, strings.Count);
            strings.Add(sig);
            WriteStrings(stringDataStream, strings);

            var file = new MemoryStream();
            var writer = new BinaryWriter(file);

            writer.Write(header);

            // Worked example: with 1000 bytes of record data and a 300-byte record table, the
            // record table starts at 24 + 1000 = 1024 and the string table at 1324.
            recordTableOffset = HeaderSize + (int)recordData.Length;
            writer.Write(recordTableOffset);
            recordTableSize = (int)recordInfoData.Length;
            writer.Write(recordTableSize);
            writer.Write(recordTableLength);
            stringTableOffset = HeaderSize + (int)recordData.Length + (int)recordInfoData.Length;
            writer.Write(stringTableOffset);
            stringTableSize = (int)stringDataStream.Length;
            writer.Write(stringTableSize);

            // Sections are copied in the order the offsets above assume; reordering them would
            // make those offsets point at the wrong data.
            recordData.WriteTo(file);
            recordInfoData.WriteTo(file);
            stringDataStream.WriteTo(file);

            // The file checksum covers the header and all three sections but not the checksum
            // block, since it is computed before these four values are written.
            checksum = Adler32.Compute(file.ToArray());
            checksumStringTable = Adler32.Compute(stringDataStream.ToArray());
            checksumRecords = Adler32.Compute(recordData.ToArray());
            checksumRecordTable = Adler32.Compute(recordInfoData.ToArray());

            // These final 16 bytes are what ArzReader reads by seeking 16 bytes back from the end.
            writer.Write(checksum);
            writer.Write(checksumStringTable);
            writer.Write(checksumRecords);
            writer.Write(checksumRecordTable);

            // MemoryStream.WriteTo copies the whole buffer regardless of Position, so the
            // destination receives the complete file.
            file.WriteTo(destination);
        }

        /// <summary>
        /// Writes a zero placeholder, then the strings, then seeks back to patch in the real count,
        /// since the sequence is read in one pass; the stream is left at its end so later writes
        /// append.
        /// </summary>
        public static void WriteStrings(MemoryStream stringDataStream, IEnumerable<string> strings)
        {
            var writer = new BinaryWriter(stringDataStream);

            long writePositionBegin = stringDataStream.Position;
            writer.Write(0);

            int count = 0;
            foreach (string str in strings)
            {
                ++count;

                writer.WriteLengthString(str);
            }

            long writePositionEnd = stringDataStream.Position;

            stringDataStream.Seek(writePositionBegin, SeekOrigin.Begin);
            writer.Write(count);

            stringDataStream.Seek(writePositionEnd, SeekOrigin.Begin);
        }

        /// <summary>
        /// Each entry holds the record id's string id, Type as a length-prefixed string, offset,
        /// compressed size and a 64-bit FILETIME, in the order RecordInfo.ReadMany reads them.
        /// </summary>
        public static void WriteRecordInfo(MemoryStream recordInfoStream, IEnumerable<RecordInfo> recordInfo)
        {
            var writer = new BinaryWriter(recordInfoStream);

            foreach (var info in recordInfo)
            {
                writer.Write(info.IdIndex);
                writer.WriteLengthString(info.Type);
                writer.Write(info.Offset);
                writer.Write(info.CompressedSize);
                // DateTime.ToFileTime throws for dates before 1601, so default or earlier dates
                // are stored as 0; any date within 1601 also becomes 0.
                writer.Write(info.Modified.Year > 1601 ? info.Modified.ToFileTime() : 0L);
            }
        }

        /// <summary>
        /// Appends one record's compressed fields at destination's current position, which becomes
        /// its offset, and returns the table entry for it; new strings get the next free id, so ids
        /// match positions in strings.
        /// </summary>
        public static RecordInfo WriteRecord(MemoryStream destination, Record record,
            ref List<string> strings, ref Dictionary<string, int> stringIds, int compressionLevel)
        {
            int offset = (int)destination.Position;

            int idStringId;
            if (!stringIds.TryGetValue(record.Id, out idStringId))
            {
                idStringId = strings.Count;
                stringIds.Add(record.Id, idStringId);
                strings.Add(record.Id);
            }

            // Fields are serialized uncompressed first, so the whole record can then be compressed
            // as one zlib stream.
            var tempData = new MemoryStream();
            foreach (var field in record.Fields)
            {
                WriteField(tempData, field, ref strings, ref stringIds);
            }
            // Rewinds so CopyStream reads the fields from the start.
            tempData.Seek(0, SeekOrigin.Begin);

            int compressedSize;
            using (var compressedData = new MemoryStream())
            using (var cps = new zlib.ZOutputStream(compressedData, compressionLevel))
            {
                CopyStream(tempData, cps);
                // finish completes the zlib stream, so compressedData.Length holds the final size
                // only after this call.
                cps.finish();

                compressedSize = (int)compressedData.Length;
                compressedData.Seek(0, SeekOrigin.Begin);
                // Copied while the streams are still open, before the using blocks dispose them.
                compressedData.CopyTo(destination);
            }

            return new RecordInfo()
            {
                IdIndex = idStringId,
                CompressedSize = compressedSize,
                Offset = offset,
                Type = record.Type,
                Modified = record.Modified
            };
        }

        /// <summary>
        /// Copies from input's current position until Read returns 0, in 1 KB chunks; neither
        /// stream is rewound or closed.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] chunk = new byte[1024];
            int len = 0;

            while ((len = input.Read(chunk, 0, chunk.Length)) > 0)
                output.Write(chunk, 0, len);
        }

        #region Private Helper Methods

        /// <summary>
        /// Each field is written as a 16-bit type code, a 16-bit value count, a 32-bit key string
        /// id, then the values; the key is interned even for null fields.
        /// </summary>
        private static void WriteField(Stream destination, Field field,
            ref List<string> strings, ref Dictionary<string, int> stringIds)
        {
            Type t = field.GetType();

            var writer = new BinaryWriter(destination);

            int keyStringId;
            if (!stringIds.TryGetValue(field.Key, out keyStringId))
            {
                keyStringId = strings.Count;
                stringIds.Add(field.Key, keyStringId);
                strings.Add(field.Key);
            }

            // A null field stores count -1 and no values; BoolFieldInfo.Read maps -1 back to null
            // Values.
            if (field.IsNullField())
            {
                if (t == typeof(Fields.BoolField))
                {
                    writer.Write((short)FieldType.Boolean);
                }
                else if (t == typeof(Fields.FloatField))
                {
                    writer.Write((short)FieldType.Float);
                }
                else if (t == typeof(Fields.IntField))
                {
                    writer.Write((short)FieldType.Integer);
                }
                else if (t == typeof(Fields.StringField))
                {
                    writer.Write((short)FieldType.String);
                }
                else
                {
                    throw new ArgumentException("Unknown Field Type: " + t);
                }

                writer.Write((short)-1);
                writer.Write(keyStringId);
            }
            else if (t == typeof(Fields.BoolField))
            {
                var f = field as Fields.BoolField;

                writer.Write((short)FieldType.Boolean);
                writer.Write((short)f.Values.Length);
                writer.Write(keyStringId);

                // Booleans take 4 bytes each, 1 or 0, which ArzReader.GetField turns back into
                // bools by testing for nonzero.
                foreach (var value in f.Values)
                {
                    if (value)
                        writer.Write(1);
                    else
                        writer.Write(0);
                }
            }
            else if (t == typeof(Fields.FloatField))
            {
                var f = field as Fields.FloatField;

                writer.Write((short)FieldType.Float);
                writer.Write((short)f.Values.Length);
                writer.Write(keyStringId);

                foreach (var value in f.Values)
                    writer.Write(value);
            }
            else if (t == typeof(Fields.IntField))
            {
                var f = field as Fields.IntField;

                writer.Write((short)FieldType.Integer);
                writer.Write((short)f.Values.Length);
                writer.Write(keyStringId);

                foreach (var value in f.Values)
                    writer.Write(value);
            }
            else if (t == typeof(Fields.StringField))
            {
                var f = field as Fields.StringField;

                writer.Write((short)FieldType.String);
                writer.Write((short)f.Values.Length);
                writer.Write(keyStringId);

                // String values are stored as ids into the string table and are interned the same
                // way as keys.
                foreach (var value in f.Values)
                {
                    int valueStringId;
                    if (!stringIds.TryGetValue(value, out valueStringId))
                    {
                        valueStringId = strings.Count;
                        stringIds.Add(value, valueStringId);
                        strings.Add(value);
                    }

                    writer.Write(valueStringId);
                }
            }
            else
            {
                throw new ArgumentException("Unknown Field Type: " + t);
            }
        }

        #endregion
    }
}
