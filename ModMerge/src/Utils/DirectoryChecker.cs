/*
 * Recognises game, expansion and mod folders by the archive files they contain, and finds a mod's
 * database, map and asset archives. Game folders are identified by fixed relative paths. A mod
 * folder qualifies when a direct subfolder holds, searched recursively, an .arz file, a non-map
 * .arc file or Maps.arc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TQ.ArzLib;
using TQ.ArcLib;

namespace ModMerge.Utils
{
    public static class DirectoryChecker
    {
        public static bool IsTQDirectory(string path)
        {
            if (!Directory.Exists(path)) return false;
            if (!File.Exists(Path.Combine(path, @"Database\database.arz"))) return false;
            if (!File.Exists(Path.Combine(path, @"Resources\Creatures.arc"))) return false;
            return true;
        }
        public static bool IsITDirectory(string path)
        {
            if (!Directory.Exists(path)) return false;
            if (!File.Exists(Path.Combine(path, @"Database\database.arz"))) return false;
            // Only the location of Creatures.arc under Resources\XPack tells the expansion apart
            // from the base game.
            if (!File.Exists(Path.Combine(path, @"Resources\XPack\Creatures.arc"))) return false;
            return true;
        }
        public static bool IsModDirectory(string path)
        {
            if (!Directory.Exists(path)) return false;
            // Only immediate subfolders are tested, each one searched recursively. Files lying
            // directly in path do not count.
            if (Directory.EnumerateDirectories(path).FirstOrDefault(x => HasDatabase(x) || HasAssets(x) || HasMap(x)) != null) return true;
            return false;
        }
        public static bool HasDatabase(string path)
        {
            var result = Directory.GetFiles(path, "*.arz", SearchOption.AllDirectories);
            if (result.Length > 0) return true;
            return false;
        }
        public static bool HasAssets(string path)
        {
            return Directory.GetFiles(path, "*.arc", SearchOption.AllDirectories).Any(x => !x.ToLowerInvariant().Contains("maps.arc"));
        }
        public static bool HasMap(string path)
        {
            return GetMap(path) != null;
        }
        public static FileInfo GetMap(string path)
        {
            var result = Directory.EnumerateFiles(path, "Maps.arc", SearchOption.AllDirectories).FirstOrDefault();
            return result == null ? null : new FileInfo(result);
        }
        public static FileInfo GetDatabase(string path)
        {
            var result = Directory.EnumerateFiles(path, "*.arz", SearchOption.AllDirectories).FirstOrDefault();
            return result == null ? null : new FileInfo(result);
        }
        public static Dictionary<string, FileInfo> GetAssets(string path)
        {
            // Each file becomes a pair of relative and full path. For example, with path
            // C:\Mods\A, the file C:\Mods\A\Res\X.arc first gives \Res\X.arc.
            var result = Directory.EnumerateFiles(path, "*.arc", SearchOption.AllDirectories).Where(x => !x.ToLowerInvariant().EndsWith("maps.arc", StringComparison.Ordinal)).Select(x => new[] { x.Replace(path, ""), x }).ToArray();
            foreach (var item in result.Where(x => x[0].StartsWith(@"\", StringComparison.Ordinal)))
            {
                item[0] = item[0].Remove(0, 1);
            }
            // Keys are lower-cased relative paths, so the example above ends up as res\x.arc.
            return result.ToDictionary(x => x[0].ToLowerInvariant(), x => new FileInfo(x[1]));
        }
        public static string GetArchiveTool(string gamePath)
        {
            // Expects at least one file ending in ArchiveTool.exe directly in gamePath. If there
            // is none, First throws InvalidOperationException.
            return Directory.EnumerateFiles(gamePath, "*ArchiveTool.exe").First();
        }
    }
}
