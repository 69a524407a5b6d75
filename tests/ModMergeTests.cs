/*
 * Checks how ModMerge tells game, expansion and mod folders apart by their file layout. Each test
 * builds folders of empty files under its own temporary root, which Dispose deletes with all its
 * contents. DirectoryChecker judges each folder directly. PathInfo's folder properties keep a
 * folder only if it passes that slot's rule and otherwise store null. Each non-null assignment
 * raises the slot's event, valid or not, and assigning null raises none.
 */
using System;
using System.IO;
using ModMerge.FrontendState;
using ModMerge.Utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ModMerge's folder rules; the code's backslash paths resolve under Mono with MONO_IOMAP=all.
    /// </summary>
    public class ModMergeTests : IDisposable
    {
        /// <summary>
        /// The root is a GUID-named folder created for each instance. xUnit makes a new instance
        /// per test, so tests never see each other's files.
        /// </summary>
        readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        string MakeFolder(string name, params string[] files)
        {
            var folder = Path.Combine(_root, name);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                var path = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The files stay empty, since the checks here pass on names and layout alone.
                File.WriteAllBytes(path, new byte[0]);
            }
            return folder;
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void FoldersAreToldApartByTheirLayout()
        {
            // The game folder has Creatures.arc directly under Resources, while the expansion
            // folder has it under Resources/XPack. Each folder passes its own rule and fails the
            // other.
            var game = MakeFolder("game", "Database/database.arz", "Resources/Creatures.arc");
            var expansion = MakeFolder("expansion", "Database/database.arz", "Resources/XPack/Creatures.arc");
            var maps = MakeFolder("custommaps", "mymod/world/Maps.arc", "mymod/database/mymod.arz");
            var other = MakeFolder("other", "readme.txt", "sub/readme.txt");

            Assert.True(DirectoryChecker.IsTQDirectory(game));
            Assert.False(DirectoryChecker.IsTQDirectory(expansion));
            Assert.True(DirectoryChecker.IsITDirectory(expansion));
            Assert.False(DirectoryChecker.IsITDirectory(game));
            Assert.True(DirectoryChecker.IsModDirectory(maps));
            Assert.False(DirectoryChecker.IsModDirectory(other));
            Assert.False(DirectoryChecker.IsTQDirectory(other));
            // A folder that does not exist yields false rather than an exception.
            Assert.False(DirectoryChecker.IsTQDirectory(Path.Combine(_root, "missing")));
            var mod = Path.Combine(maps, "mymod");
            Assert.Equal("Maps.arc", DirectoryChecker.GetMap(mod).Name);
            Assert.Equal("mymod.arz", DirectoryChecker.GetDatabase(mod).Name);
            Assert.Null(DirectoryChecker.GetMap(other));
            Assert.Null(DirectoryChecker.GetDatabase(other));
        }

        [Fact]
        public void PathInfoKeepsValidFoldersAndTellsOfEachChange()
        {
            var pathInfo = new PathInfo();
            var events = 0;
            pathInfo.TQDirSet += () => events++;
            // Setting a folder that passes the game rule keeps that very DirectoryInfo and raises
            // one event.
            var game = new DirectoryInfo(MakeFolder("game", "Database/database.arz", "Resources/Creatures.arc"));

            pathInfo.TQDir = game;

            Assert.Same(game, pathInfo.TQDir);
            Assert.Equal(1, events);

            // A folder that fails the rule is stored as null, yet still raises the event. Setting
            // null afterwards raises none.
            pathInfo.TQDir = new DirectoryInfo(MakeFolder("other"));

            Assert.Null(pathInfo.TQDir);
            Assert.Equal(2, events);

            pathInfo.TQDir = null;

            Assert.Equal(2, events);
        }

        [Fact]
        public void ExpansionAndModFoldersAreCheckedByTheirOwnRules()
        {
            var pathInfo = new PathInfo();
            var events = 0;
            pathInfo.ITDirSet += () => events++;
            pathInfo.ModDirSet += () => events++;
            var game = new DirectoryInfo(MakeFolder("game", "Database/database.arz", "Resources/Creatures.arc"));
            var maps = new DirectoryInfo(MakeFolder("custommaps", "mymod/database/mymod.arz"));

            // The game folder fails the expansion rule, so ITDir stays null, but ITDirSet still
            // fires. The mod folder passes with a database file only, so the count reaches 2.
            pathInfo.ITDir = game;
            pathInfo.ModDir = maps;

            Assert.Null(pathInfo.ITDir);
            Assert.Same(maps, pathInfo.ModDir);
            Assert.Equal(2, events);
        }
    }
}
