using System;
using System.IO;
using BelleNex.@internal.@private;
using System.Diagnostics;

namespace BelleNex
{
    [DebuggerDisplay("Alive={IsAlive}, {Path}")]
    sealed internal class FSFile : IFSEntry, IFSEntryHelper
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private  ProcessingFolder _owner;
        private readonly FileInfo _fileInfo;

        /// <summary>
        /// cached relative path
        /// cached to simplify non-critical debugger work
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _relativePath;

        internal FSFile(ProcessingFolder owner, FileInfo fileInfo)
        {
            _owner = owner;
            _fileInfo = fileInfo;
            // The owner's full name must be a prefix of the file's full name. For owner C:\in or
            // C:\in\ and file C:\in\a\b.txt this gives ".\a\b.txt". A null owner throws here.
            _relativePath = RelativePath;
        }
        internal FSFile(ProcessingFolder owner, string fullPathName)
            : this(owner, new FileInfo(fullPathName))
        {
        }

        public ProcessingFolder Owner
        {
            get { return _owner; }
        }

        /// <summary>
        /// Provides parsed file name
        /// </summary>
        public FSPath Path
        {
            get { return FSPath.CreateFilePath(_fileInfo.FullName); }
        }

        /// <summary>
        /// Determines if this instance know its owner watcher object
        /// </summary>
        public bool IsAlive
        {
            get { return _owner != null; }
        }

        /// <summary>
        /// Clearing the owner makes IsAlive false, so the worker skips this file when it is
        /// dequeued.
        /// </summary>
        void IFSEntryHelper.markAsDeleted()
        {
            _owner = null;
        }

        public bool Exists
        {
            get { return File.Exists(_fileInfo.FullName); }
        }

        public String FullName
        {
            get { return _fileInfo.FullName; }
        }

        public String RelativePath
        {
            // This is computed from the current owner, so it needs a live entry. After
            // markAsDeleted the owner is null.
            get { return "." + System.IO.Path.DirectorySeparatorChar + _fileInfo.FullName.Substring(_owner.FullName.Length)
                .TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar); }
        }
    }
}
