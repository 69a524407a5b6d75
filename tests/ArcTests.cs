/*
 * Checks the archive reader and writer on streams in memory and on temporary files. It covers
 * plain and compressed entries read back, a writer that starts partway into a stream, text
 * archives merged with a clean flag, and refused streams, tables and part indices. WriteTextArc
 * writes name and text pairs as compressed Windows-1252 bytes, and ReadAll reads every entry back
 * by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TQ.ArcLib;
using TQ.ArcUtils;
using Xunit;

namespace Tests
{
    public class ArcTests
    {
        /// <summary>
        /// Given to every writer, and expected back unchanged from reader.Header.
        /// </summary>
        static readonly byte[] Header = { (byte)'A', (byte)'R', (byte)'C', 0, 3, 0, 0, 0 };

        static Dictionary<string, byte[]> ReadAll(Stream stream)
        {
            var reader = new ArcReader(stream);
            // Keyed by entry name, so two entries with the same name would make ToDictionary
            // throw.
            return reader.GetFileInfo().ToDictionary(x => reader.GetString(x.NameOffset, x.NameLength), reader.GetBytes);
        }

        static string WriteTextArc(string directory, string fileName, params string[] namesAndTexts)
        {
            var path = Path.Combine(directory, fileName);
            using (var stream = File.Create(path))
            {
                var writer = new ArcWriter(stream, Header, 0, 0);
                for (var i = 0; i < namesAndTexts.Length; i += 2)
                    writer.WriteFile(namesAndTexts[i], Encoding.GetEncoding(1252).GetBytes(namesAndTexts[i + 1]), AssetInfo.StorageType.Compressed);
                writer.Finish();
            }
            return path;
        }

        [Fact]
        public void StoredAndCompressedEntriesReadBack()
        {
            var stored = Encoding.ASCII.GetBytes("stored text");
            // 0x40000 + 5000 = 267144 bytes of a repeating pattern.
            var compressed = Enumerable.Range(0, 0x40000 + 5000).Select(i => (byte)(i * 7 % 251)).ToArray();
            var stream = new MemoryStream();
            var writer = new ArcWriter(stream, Header, 1, 2);
            // With no storage type the entry is stored uncompressed, as infos[0] shows.
            writer.WriteFile("text\\stored.txt", stored);
            writer.WriteFile("data\\big.bin", compressed, AssetInfo.StorageType.Compressed);
            writer.Finish();

            var reader = new ArcReader(stream);
            var infos = reader.GetFileInfo().ToArray();

            Assert.Equal(Header, reader.Header);
            Assert.Equal(2, reader.FileCount);
            Assert.Equal(2, reader.PartCount);
            Assert.Equal(AssetInfo.StorageType.Uncompressed, infos[0].Storage);
            Assert.Equal(AssetInfo.StorageType.Compressed, infos[1].Storage);
            var entries = ReadAll(stream);
            Assert.Equal(stored, entries["text\\stored.txt"]);
            Assert.Equal(compressed, entries["data\\big.bin"]);

            // A writer that starts partway into a stream keeps what lies before it and puts the
            // data 800 bytes after its own header.
            var prefixed = new MemoryStream();
            prefixed.Write(new byte[1000], 0, 1000);
            writer = new ArcWriter(prefixed, Header, 1, 2);
            writer.WriteFile("text\\stored.txt", stored);
            writer.Finish();

            Assert.Equal(new byte[1000], prefixed.ToArray().Take(1000));
            Assert.Equal(Header, prefixed.ToArray().Skip(1000).Take(8));
            Assert.Equal(stored, prefixed.ToArray().Skip(1800).Take(stored.Length));
        }

        [Fact]
        public void MergeTextArcsKeepsTheMainEntriesAndTellsWhetherItWasClean()
        {
            // A fresh directory under the temp path, removed in the finally block even when an
            // assertion fails.
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                // The main a.txt has a non-ASCII letter and CRLF line ends, which the check below
                // expects back byte for byte.
                var main = WriteTextArc(directory, "main.arc", "a.txt", "tagA=Äpfel\r\ntagB=B\r\n", "b.txt", "tagC=C");
                var cleanFiller = WriteTextArc(directory, "filler.arc", "a.txt", "tagA=Apples\ntagD=D");
                var dirtyFiller = WriteTextArc(directory, "dirty.arc", "b.txt", "tagC=C\nno pair here");
                var extraFiller = WriteTextArc(directory, "extra.arc", "b.txt", "tagC=C", "other.txt", "x=y");
                var output = Path.Combine(directory, "out.arc");

                bool clean;
                StringUtils.MergeTextArcs(main, cleanFiller, output, out clean);

                Assert.True(clean);
                Dictionary<string, byte[]> entries;
                using (var stream = File.OpenRead(output))
                {
                    // The merged output stores every entry uncompressed, though the inputs were
                    // written compressed.
                    Assert.All(new ArcReader(stream).GetFileInfo(), x => Assert.Equal(AssetInfo.StorageType.Uncompressed, x.Storage));
                    entries = ReadAll(stream);
                }
                Assert.Equal(new[] { "a.txt", "b.txt" }, entries.Keys.OrderBy(x => x));
                // The merge was clean, yet the filler's different tagA and its extra tagD are not
                // in the output.
                Assert.Equal("tagA=Äpfel\r\ntagB=B\r\n", Encoding.GetEncoding(1252).GetString(entries["a.txt"]));

                StringUtils.MergeTextArcs(main, dirtyFiller, output, out clean);

                // The filler's line with no key=value pair makes the merge unclean.
                Assert.False(clean);

                // The filler's other.txt is not in the main archive, so it is lost.
                StringUtils.MergeTextArcs(main, extraFiller, output, out clean);

                Assert.False(clean);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void StreamThatCannotSeekIsRefused()
        {
            // DeflateStream cannot seek, and the reader refuses it in its constructor.
            Assert.Throws<ArgumentException>(() => new ArcReader(new DeflateStream(new MemoryStream(new byte[64]), CompressionMode.Decompress)));
        }

        [Fact]
        public void TablesOutsideTheStreamAreRejected()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Header);
            writer.Write(1000); // files
            writer.Write(0); // parts
            writer.Write(0);
            writer.Write(0);
            // The stream ends here at byte 28, after 8 header bytes and five ints, so this table
            // has nothing after it while 1000 files are claimed.
            writer.Write(28); // part table

            Assert.Throws<InvalidDataException>(() => new ArcReader(stream));
        }

        [Fact]
        public void EntryWithPartsBeyondThePartTableIsRejected()
        {
            var stream = new MemoryStream();
            var writer = new ArcWriter(stream, Header, 0, 0);
            writer.WriteFile("a", new byte[] { 1, 2, 3 }, AssetInfo.StorageType.Compressed);
            writer.Finish();
            var reader = new ArcReader(stream);
            var entry = reader.GetFileInfo().Single();
            // The single entry's first part is moved to index 1, which the test expects to lie
            // past the part table.
            entry.FirstPart = 1;

            Assert.Throws<InvalidDataException>(() => reader.GetBytes(entry));
        }
    }
}
