using System;
using System.IO;
using BelleNex.@internal.@private;
using System.Diagnostics;

namespace BelleNex
{
    [DebuggerDisplay("Alive={IsAlive}, {Path}")]
    public class FSFolder : IFSEntry, IFSEntryHelper
    {
        /// <summary>
        /// Watcher object who owns this instance
        /// </summary>
        private ProcessingFolder _owner;

        private readonly DirectoryInfo _directoryInfo;

        public FSFolder(ProcessingFolder owner, DirectoryInfo directoryInfo)
        {
            // With a null owner the cast throws InvalidCastException unless this instance is a
            // ProcessingFolder.
            _owner = (owner == null) ? (ProcessingFolder)this : owner;
            _directoryInfo = directoryInfo;
        }

        public FSFolder(ProcessingFolder owner, String fullPathName)
            : this(owner, new DirectoryInfo(fullPathName))
        {
        }

        public ProcessingFolder Owner
        {
            get { return _owner; }
        }

        virtual internal FolderProcessingMode ProcessingMode
        {
            get { return _owner.ProcessingMode; }
        }

        /// <summary>
        /// Provides parsed file name
        /// </summary>
        public FSPath Path
        {
            get { return FSPath.CreateFolderPath(_directoryInfo.FullName); }
        }

        /// <summary>
        /// Determines if this instance know its owner watcher object
        /// </summary>
        public bool IsAlive
        {
            get { return _owner != null; }
        }

        /// <summary>
        /// Clearing the owner makes IsAlive false, and the worker then drops queued tasks that
        /// refer to this entry.
        /// </summary>
        void IFSEntryHelper.markAsDeleted()
        {
            _owner = null;
        }

        public bool Exists
        {
            get { return Directory.Exists(_directoryInfo.FullName); }
        }

        public String FullName
        {
            get { return _directoryInfo.FullName; }
        }

        /// <summary>
        /// Determines if the given fileInfo path is located the folder subfolders
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public bool Contains(FileInfo fileInfo)
        {
            return FSPath.CreateFolderPath(fileInfo.FullName).IsChildOf(Path);
        }

        /// <summary>
        /// Determines if the given directory path is located the folder subfolders
        /// </summary>
        /// <param name="di"></param>
        /// <returns></returns>
        public bool Contains(DirectoryInfo di)
        {
            return FSPath.CreateFolderPath(di.FullName).IsChildOf(Path);
        }

        public void Refresh()
        {
            // Locking on _directoryInfo keeps Refresh and listing on the same instance from
            // running at once.
            lock (_directoryInfo)
            {
                _directoryInfo.Refresh();
            }
        }

        internal FileSystemInfo[] GetFileSystemInfos()
        {
            FileSystemInfo[] entryList;
            lock (_directoryInfo)
            {
                try
                {
                    entryList = _directoryInfo.GetFileSystemInfos();
                }
                catch
                {
                    // Any failure to list, such as a vanished or inaccessible folder, is treated
                    // as an empty folder rather than an error.
                    entryList = new FileSystemInfo[0];
                }
            }
            return entryList;
        }
    }
}
