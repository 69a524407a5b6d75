/*
 * Checks the database library in four areas: records with every field kind written by WriteARZ and
 * read back, the Adler-32 checksums over the file and its sections, and the Diff, Combine and
 * ClearNullFields operations that mod merging builds on. It ends with one mod merge traced from
 * start to finish and a field type that the reader does not know. MakeRecord, Int and Str build
 * records and fields tersely, and WriteAndRead writes records to memory and parses them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TQ.ArzLib;
using TQ.ArzLib.Fields;
using TQ.ArzUtils;
using Xunit;
using Record = TQ.ArzLib.Record;

namespace Tests
{
    public class ArzTests
    {
        static Record MakeRecord(string id, params Field[] fields)
        {
            // Every test record gets the same type and date, so only ids and fields differ.
            return new Record { Id = id, Type = "Item", Modified = new DateTime(2020, 1, 2), Fields = fields };
        }

        static IntField Int(string key, params int[] values) { return new IntField { Key = key, Values = values }; }

        static StringField Str(string key, params string[] values) { return new StringField { Key = key, Values = values }; }

        static Record[] WriteAndRead(Record[] records, string sign, out ArzReader reader, out byte[] bytes)
        {
            var stream = new MemoryStream();
            ArzWriter.WriteARZ(stream, records, sign);
            bytes = stream.ToArray();
            reader = new ArzReader(bytes);
            var strings = reader.GetStrings().ToArray();
            // C# lets no lambda use an out parameter, so the reader is copied into the local r for
            // the Select.
            var r = reader;
            return reader.GetRecordInfo().Select(x => r.GetRecord(x, strings)).ToArray();
        }

        [Fact]
        public void RecordsWithEveryFieldKindReadBack()
        {
            // A field whose Values is null comes back as a FloatField that IsNullField reports,
            // rather than being dropped.
            var fields = new Field[]
            {
                Int("level", 1, -2, 3),
                new FloatField { Key = "speed", Values = new[] { 0.5f, 2.25f } },
                Str("name", "Sword", "Schwert Ä"),
                new BoolField { Key = "flags", Values = new[] { true, false } },
                new FloatField { Key = "gone", Values = null }
            };
            ArzReader reader;
            byte[] bytes;

            var records = WriteAndRead(new[] { MakeRecord("records\\a.dbr", fields), MakeRecord("records\\b.dbr", Int("level", 7)) }, "my signature", out reader, out bytes);

            Assert.Equal(new[] { "records\\a.dbr", "records\\b.dbr" }, records.Select(x => x.Id));
            Assert.Equal("Item", records[0].Type);
            Assert.Equal(fields, records[0].Fields);
            Assert.IsType<FloatField>(records[0].Fields[4]);
            Assert.True(records[0].Fields[4].IsNullField());
            Assert.Equal(new Field[] { Int("level", 7) }, records[1].Fields);
            // The signature ends the last string of the string table, after a semicolon.
            Assert.EndsWith(";my signature", reader.GetStrings().Last());
        }

        [Fact]
        public void ChecksumsAreAdler32OfTheFileAndOfEachSection()
        {
            // The standard Adler-32 check value for "Wikipedia" tests Compute before it is used on
            // the file.
            Assert.Equal(0x11E60398u, Adler32.Compute(Encoding.ASCII.GetBytes("Wikipedia")));
            ArzReader reader;
            byte[] bytes;
            WriteAndRead(new[] { MakeRecord("r", Int("a", 1), Str("b", "c")) }, null, out reader, out bytes);
            Func<int, int, uint> adler = (start, end) => Adler32.Compute(bytes.Skip(start).Take(end - start).ToArray());
            var recordsEnd = reader.RecordTableOffset;
            var stringsEnd = reader.StringTableOffset + reader.StringTableSize;

            // The file is a 24-byte header, the records, the record table and the string table,
            // with 16 bytes after the strings.
            Assert.Equal(bytes.Length - 16, stringsEnd);
            Assert.Equal(adler(0, stringsEnd), reader.Checksum);
            Assert.Equal(adler(24, recordsEnd), reader.ChecksumRecords);
            Assert.Equal(adler(recordsEnd, reader.StringTableOffset), reader.ChecksumRecordTable);
            Assert.Equal(adler(reader.StringTableOffset, stringsEnd), reader.ChecksumStringTable);
        }

        [Fact]
        public void DiffKeepsChangedAndNewFieldsAndNullsRemovedOnes()
        {
            var baseRecord = MakeRecord("r", Int("same", 1), Int("changed", 1), Str("removed", "x"), new BoolField { Key = "flag", Values = new[] { true } });
            var changed = MakeRecord("r", Int("same", 1), Int("changed", 2), Str("added", "y"));

            var diff = changed.Diff(baseRecord);

            // The unchanged "same" is left out, and changed and added fields keep the record's
            // order. Each field that the base had but the record lacks becomes a null field of the
            // base field's type.
            Assert.Equal(new Field[] { Int("changed", 2), Str("added", "y"), new StringField { Key = "removed" }, new BoolField { Key = "flag" } }, diff.Fields);
            // Null fields hash like any other, so the diff's fields fit in a set.
            Assert.Equal(diff.Fields.Length, new HashSet<Field>(diff.Fields).Count);
            // With no base, Diff keeps every field.
            Assert.Equal(changed.Fields, changed.Diff(null).Fields);
        }

        [Fact]
        public void CombineKeepsTheMainFieldAndTellsOfDifferingClashes()
        {
            var main = MakeRecord("r", Int("a", 1), Int("b", 2));
            bool clean;

            var combined = main.Combine(MakeRecord("r", Int("b", 2), Int("c", 3)), out clean);

            // b clashes but with an equal value, so the merge stays clean. The other record's new
            // field c is appended after main's fields.
            Assert.True(clean);
            Assert.Equal(new Field[] { Int("a", 1), Int("b", 2), Int("c", 3) }, combined.Fields);

            combined = main.Combine(MakeRecord("r", Int("a", 9)), out clean);

            // Only a clash with a different value makes it unclean, and main's a=1 still wins.
            Assert.False(clean);
            Assert.Equal(new Field[] { Int("a", 1), Int("b", 2) }, combined.Fields);
        }

        [Fact]
        public void ClearNullFieldsDropsOnlyNullFields()
        {
            var record = MakeRecord("r", Int("a"), new IntField { Key = "b" }, Str("c", "x"));

            // Int("a") has an empty Values array, which is not null, so only b, whose Values is
            // null, is removed.
            Assert.Equal(new Field[] { Int("a"), Str("c", "x") }, record.ClearNullFields().Fields);
        }

        [Fact]
        public void ModsMergeAsCompileDoes()
        {
            var baseRecord = MakeRecord("r", Int("hp", 100), Int("mp", 50), Str("icon", "a.tex"), Int("old", 1));
            var mod1 = MakeRecord("r", Int("hp", 150), Int("mp", 50), Str("icon", "a.tex"));
            var mod2 = MakeRecord("r", Int("hp", 100), Int("mp", 80), Str("icon", "a.tex"), Int("old", 1), Int("new", 5));

            bool clean;
            // mod1's diff is hp=150 plus a null old. mod2's diff is mp=80 and new=5, because its
            // old equals the base. The two diffs share no key, so clean is true and merged holds
            // hp, the null old, mp and new.
            var merged = mod1.Diff(baseRecord).Combine(mod2.Diff(baseRecord), out clean);
            // Combining with the base adds icon and leaves hp, mp and the null old as they are.
            // ClearNullFields then drops old.
            var full = merged.Combine(baseRecord).ClearNullFields();
            ArzReader reader;
            byte[] bytes;
            var read = WriteAndRead(new[] { full }, "merge", out reader, out bytes).Single();

            Assert.True(clean);
            // The field that the first mod dropped stays dropped; the base fills in the rest.
            Assert.Equal(new Field[] { Int("hp", 150), Int("mp", 80), Int("new", 5), Str("icon", "a.tex") }, read.Fields);
        }

        [Fact]
        public void UnknownFieldTypeIsRejected()
        {
            // The body holds a field type that ReadFields does not know. ToArray makes the whole
            // read run inside the lambda, so Assert.Throws sees the exception.
            var body = new MemoryStream(new byte[] { 7, 0, 1, 0, 0, 0, 0, 0, 5, 0, 0, 0 });

            Assert.Throws<InvalidDataException>(() => ArzReader.ReadFields(body).ToArray());
        }
    }
}
