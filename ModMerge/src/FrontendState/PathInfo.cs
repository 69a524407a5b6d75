/*
 * Stores the game, expansion and mod folders, accepting each one only if DirectoryChecker
 * recognises its layout. A matching event is raised when the stored reference changes. Listeners
 * read the property back afterwards, and it may be null after a rejected folder.
 */
using System;
using System.IO;
using System.Windows;
using ModMerge.Utils;

namespace ModMerge.FrontendState
{
    public class PathInfo
    {
        private DirectoryInfo _itDir;
        private DirectoryInfo _modDir;
        private DirectoryInfo _tqDir;

        public DirectoryInfo TQDir
        {
            get { return _tqDir; }
            set
            {
                // The check runs before validation and compares references, and ITDir and ModDir
                // follow the same rule. So setting an invalid folder while null is stored still
                // raises TQDirSet but leaves null. A new DirectoryInfo for the same path raises it
                // again.
                var changed = _tqDir != value;
                if (value == null || !DirectoryChecker.IsTQDirectory(value.FullName))
                    _tqDir = null;
                else
                    _tqDir = value;
                if (changed)
                {
                    if (TQDirSet != null)
                        TQDirSet();
                }
            }
        }
        public DirectoryInfo ITDir
        {
            get { return _itDir; }
            set
            {
                var changed = _itDir != value;
                if (value == null || !DirectoryChecker.IsITDirectory(value.FullName))
                    _itDir = null;
                else
                    _itDir = value;
                if (changed)
                {
                    if (ITDirSet != null)
                        ITDirSet();
                }
            }
        }
        public DirectoryInfo ModDir
        {
            get { return _modDir; }
            set
            {
                var changed = _modDir != value;
                if (value == null || !DirectoryChecker.IsModDirectory(value.FullName))
                    _modDir = null;
                else
                    _modDir = value;
                if (changed)
                {
                    if (ModDirSet != null)
                        ModDirSet();
                }
            }
        }

        public event Action TQDirSet;

        public event Action ITDirSet;

        public event Action ModDirSet;
    }
}
