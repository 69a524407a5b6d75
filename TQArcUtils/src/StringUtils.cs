/*
 * Copies each named entry of one ARC archive into a new archive, checking its text together with a
 * same-named entry from a second archive. An out flag reports whether any text check failed or any
 * entry of the second archive was left unmatched. MergeTextArcs opens both archives, indexes their
 * entries by name and passes each matched pair to MergeTextData, which only reads the text and
 * clears its own flag. Every output entry carries the first archive's bytes unchanged, stored
 * uncompressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using TQ.ArcLib;

namespace TQ.ArcUtils
{
    public static class StringUtils
    {
        /// <summary>
        /// Merges two cachecontents.arc archives, the one compressed with CachecontentsStringCompressor and the
        /// one compressed with CacheContentsFiller. Sets clean to false if any information is lost.
        /// </summary>
        /// <param name="mainArc">The archive compressed with CachecontentsStringCompressor.</param>
        /// <param name="fillerArc">The archive compressed with CacheContentsFiller.</param>
        /// <param name="arcOut">The path to write the output to.</param>
        public static void MergeTextArcs(string mainArc, string fillerArc, string arcOut, out bool clean, bool verbose = false)
        {
            clean = true;
            using (var inStream = File.OpenRead(mainArc))
            using (var fillerStream = File.OpenRead(fillerArc))
            using (var outStream = File.Create(arcOut))
            {
                var main = new ArcReader(inStream);
                var filler = new ArcReader(fillerStream);
                // The output reuses the main archive's header and its two unknown values.
                var writer = new ArcWriter(outStream, main.Header, main.Unknown1, main.Unknown2);
                // ToDictionary throws if two entries share a name, so a duplicate name ends the
                // merge before any entry is written.
                var mainInfo = main.GetFileInfo().ToDictionary(x => main.GetString(x.NameOffset, x.NameLength));
                var fillerInfo = filler.GetFileInfo().ToDictionary(x => filler.GetString(x.NameOffset, x.NameLength));
                
                foreach (var kv in mainInfo)
                {
                    // Entries with empty names are neither matched nor written; with verbose on,
                    // each prints a "0".
                    if (string.IsNullOrEmpty(kv.Key))
                    {
                        if (verbose)
                        {
                            Console.Write("0");
                        }
                        continue;
                    }
                    AssetInfo other;
                    if (fillerInfo.TryGetValue(kv.Key, out other))
                    {
                        // found replacement text
                        bool localClean;
                        MergeTextData(main.GetBytes(kv.Value), filler.GetBytes(other), out localClean, verbose);
                        if (!localClean)
                        {
                            clean = false;
                        }
                        // Removing each matched name leaves fillerInfo holding only the unmatched
                        // filler entries, which the count check below relies on.
                        fillerInfo.Remove(kv.Key);
                    }
                    if (verbose)
                    {
                        Console.Write("1");
                    }
                    // Each output entry takes its bytes and three unknown fields from the main
                    // entry.
                    writer.WriteFile(kv.Key, main.GetBytes(kv.Value), AssetInfo.StorageType.Uncompressed, kv.Value.Unknown1, kv.Value.Unknown2, kv.Value.Unknown3, PartInfo.MaximumUncompressedSize, 1);
                }
                // Filler entries that the main archive lacks are not written, so their text is lost.
                if (fillerInfo.Count > 0)
                {
                    clean = false;
                }
                writer.Finish();
            }
        }

        private static void MergeTextData(byte[] mainData, byte[] fillerData, out bool clean, bool verbose)
        {
            clean = true;
            var cs1252 = Encoding.GetEncoding(1252);
            var mainText = cs1252.GetString(mainData);
            var fillerText = cs1252.GetString(fillerData);
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries treats CRLF, CR or LF as
            // line breaks and drops blank lines.
            var mainLines = mainText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            var fillerLines = fillerText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // Lines from both texts are checked together, and a line passes only if splitting on
            // '=' yields exactly two non-empty parts. For example, "tag=Text" passes, while "tag="
            // gives one part and "a=b=c" gives three, so either one clears clean.
            foreach (var kv in mainLines.Concat(fillerLines)
                .Select(line => line.Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                .Where(kv => kv.Length != 2))
            {
                if (verbose)
                {
                    // Prints "d" followed by the part count, for example "d3".
                    Console.Write("d"+kv.Length);
                }
                clean = false;
            }
        }
    }
}
