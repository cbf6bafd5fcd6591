using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace BelleNex
{
    /// <summary>
    /// Implements ordered, compact and fast enumerable list of FSEntries
    /// </summary>
    sealed internal class FSEList : IComparer<IFSEntry>
    {
        /// <summary>
        /// Hadles item removing
        /// </summary>
        private readonly IFSEListListener _listener;
        /// <summary>
        /// cached number of files
        /// Exposed instead of the below property
        /// to simplify non-critical debugging
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _fileCount;
        /// <summary>
        /// used temporary during search
        /// by the binarySearch(fullPathName) method
        /// </summary>
        private string _searchKey;
        /// <summary>
        /// Base collection object
        /// </summary>
        private readonly List<IFSEntry> _list;
        /// <summary>
        /// The listener is required because RemoveAll and Clear report every entry they take out of
        /// the list.
        /// </summary>
        internal FSEList(IFSEListListener listener)
        {
            if (listener == null)
            {
                throw new ArgumentNullException("listener");
            }
            _listener = listener;
            _list = new List<IFSEntry>(16);
        }
        public int Count
        {
            get
            {
                return _list.Count;
            }
        }
        public int FileCount
        {
            get
            {
                return _fileCount;
            }
        }
        #region binarySearch overloads

        /// <summary>
        /// Searching by entry compares full names through Compare, so two distinct entries with the
        /// same full name count as equal.
        /// </summary>
        private int binarySearch(IFSEntry fse)
        {
            // tells the Compare function to compare items by its full name
            return _list.BinarySearch(fse, this);
        }

        /// <summary>
        /// The key is passed through _searchKey while a null item stands in for it. The finally
        /// clears the field so a later null comparison never sees a stale key.
        /// </summary>
        private int binarySearch(string fullPathName)
        {
            // tells the Compare function to compare items
            // by the text in _searchKey by its full name and the text
            try
            {
                _searchKey = fullPathName;
                return _list.BinarySearch(null, this);
            }
            finally
            {
                _searchKey = null;
            }
        }
        #endregion

        public bool Contains(string fullPathName)
        {
            int index = binarySearch(fullPathName);
            return index >= 0;
        }
        public IFSEntry Find(string fullPathName)
        {
            int index = binarySearch(fullPathName);
            if (index < 0)
            {
                return null;
            }
            return _list[index];
        }
        public void Append(IFSEntry fse)
        {
            // The list stays sorted by FSPath.Compare, and a duplicate full name is rejected with
            // ArgumentException.
            int index = binarySearch(fse);
            if (index >= 0)
            {
                string errorMessage = "В хранилище уже уже существует элемент с таким же полным именем.";
                throw new ArgumentException(errorMessage);
            }
            // A negative BinarySearch result is the complement of the insertion point, so
            // inserting at ~index keeps the order.
            _list.Insert(~index, fse);
            // _fileCount counts only FSFile entries and must change with every insert and remove
            // of a file.
            if (fse is FSFile)
            {
                ++_fileCount;
            }
        }
        /// <summary>
        /// Unlike RemoveAll and Clear, the two Remove overloads do not notify the listener.
        /// </summary>
        public bool Remove(IFSEntry fse)
        {
            int index = binarySearch(fse);
            if (index < 0)
            {
                return false;
            }
            _list.RemoveAt(index);
            if (fse is FSFile)
            {
                --_fileCount;
            }
            return true;
        }
        public IFSEntry Remove(string fullPathName)
        {
            int index = binarySearch(fullPathName);
            if (index < 0)
            {
                return null;
            }
            IFSEntry fse = _list[index];
            _list.RemoveAt(index);
            if (fse is FSFile)
            {
                --_fileCount;
            }
            return fse;
        }

        /// <summary>
        /// Removes the first FSEntry with the specified full name
        /// from the collection; when removes FSFolder then also
        /// removes all child items
        /// </summary>
        /// <param name="fullPathName"></param>
        public void RemoveAll(string fullPathName)
        {
            int index = binarySearch(fullPathName);
            if (index < 0)
            {
                return;
            }
            IFSEntry fse = _list[index];
            _list.RemoveAt(index);
            if (fse is FSFile)
            {
                --_fileCount;
            }
            _listener.OnEntryRemoved(fse);
            if (!(fse is FSFolder))
            {
                return;
            }
            // The trailing separator keeps siblings that share a prefix. For folder C:\data the
            // prefix is "C:\data\", so C:\data2\x stays. The loop relies on descendants sorting
            // directly after the folder.
            string value = fse.FullName + Path.DirectorySeparatorChar;
            while (index < _list.Count)
            {
                fse = _list[index];
                // The comparison ignores case and covers only the prefix length. The first name
                // without the prefix ends the sweep.
                if (String.Compare(value, 0, fse.FullName, 0, value.Length, true) != 0)
                {
                    return;
                }
                // The index is not advanced, because RemoveAt shifts the next entry into it.
                _list.RemoveAt(index);
                if (fse is FSFile)
                {
                    --_fileCount;
                }
                _listener.OnEntryRemoved(fse);
            }
        }

        public int Compare(IFSEntry x, IFSEntry y)
        {
            // A null argument is the search key set by binarySearch(string).
            string xFullName = (x == null) ? _searchKey : x.FullName;
            string yFullName = (y == null) ? _searchKey : y.FullName;
            return FSPath.Compare(xFullName, yFullName);
        }

        internal void Clear()
        {
            int index;
            // Entries are taken from the end, so no RemoveAt has to shift the remaining items. The
            // listener hears about each one.
            while ((index = _list.Count - 1) >= 0)
            {
                IFSEntry fse = _list[index];
                _list.RemoveAt(index);
                _listener.OnEntryRemoved(fse);
            }
            _fileCount = 0;
        }
    }
}
