/*
 * Holds one mod's name and folder, plus the database, map and asset archive files found for it.
 */
using System.Collections.Generic;
using System.IO;

namespace ModMerge.FrontendState
{
    public class ModInfo
    {
        public string Name { get; set; }
        public DirectoryInfo Path { get; set; }
        public FileInfo Database { get; set; }
        public FileInfo Map { get; set; }
        public Dictionary<string, FileInfo> Assets { get; set; }
    }
}
