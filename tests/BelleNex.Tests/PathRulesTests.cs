/*
 * Checks the path and list types under the scanner. FSPath compares folders case-insensitively and
 * by whole names. FSEList keeps one entry per name and reports each removal to its listener. Here
 * the listener is the test class itself, which collects the removed entries in _removed in the
 * order they are reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BelleNex.Tests
{
    public class PathRulesTests : WatchTest, IFSEListListener
    {
        private readonly List<IFSEntry> _removed = new List<IFSEntry>();

        void IFSEListListener.OnEntryRemoved(IFSEntry entry)
        {
            _removed.Add(entry);
        }

        [Fact]
        public void FSPathComparesFoldersCaseInsensitivelyByWholeNames()
        {
            // Folder paths end with the separator and count as directories, while a file path
            // stays a file even with a trailing separator.
            char s = Path.DirectorySeparatorChar;
            FSPath music = FSPath.CreateFolderPath(Path.Combine(Root, "Music"));
            Assert.True(music.IsDirectory);
            Assert.EndsWith(s.ToString(), music.Value);
            Assert.False(FSPath.CreateFilePath(Path.Combine(Root, "a.wav") + s).IsDirectory);
            Assert.Equal(music, FSPath.CreateFolderPath(Path.Combine(Root, "MUSIC")));
            // Matching is by whole names: Musical is not under Music. A folder counts as its own
            // child.
            Assert.True(FSPath.CreateFilePath(Path.Combine(Root, "music", "x.wav")).IsChildOf(music));
            Assert.True(music.IsChildOf(music));
            Assert.False(FSPath.CreateFilePath(Path.Combine(Root, "Musical", "x.wav")).IsChildOf(music));
            // IsChildOf needs a folder argument and throws for a file path.
            Assert.Throws<ArgumentException>(() => music.IsChildOf(FSPath.CreateFilePath(Path.Combine(Root, "a.wav"))));
            // The common parent of Music/a.wav and Musical/b.wav is Root, not a shared "Music"
            // prefix.
            Assert.Equal(FSPath.CreateFolderPath(Root).InvariantValue,
                FSPath.FindCommonParent(FSPath.CreateFilePath(Path.Combine(Root, "Music", "a.wav")), FSPath.CreateFilePath(Path.Combine(Root, "Musical", "b.wav"))).Value);
        }

        [Fact]
        public void FSEListKeepsOneEntryANameAndRemovesAFolderWithItsContent()
        {
            string data = Dir("data"), data2 = Dir("data2");
            // The owner is only needed to build entries, and its settings are never validated
            // here.
            ProcessingFolder owner = new ProcessingFolder(new FolderSettings { FolderPath = Root });
            FSEList list = new FSEList(this);
            IFSEntry folder = new FSFolder(owner, data), file = new FSFile(owner, Path.Combine(data, "a.wav"));
            IFSEntry sibling = new FSFile(owner, Path.Combine(data2, "b.wav"));
            list.Append(sibling);
            list.Append(file);
            list.Append(folder);
            // A second entry with a name already in the list throws ArgumentException.
            Assert.Throws<ArgumentException>(() => list.Append(new FSFile(owner, Path.Combine(data, "a.wav"))));
            Assert.Same(file, list.Find(Path.Combine(data, "a.wav")));
            // FileCount counts only files, which is 2 of the 3 entries.
            Assert.Equal(2, list.FileCount);

            // RemoveAll(data) reports the folder first and then the file inside it, and leaves the
            // sibling in data2 in place.
            list.RemoveAll(data);
            Assert.Equal(new[] { folder, file }, _removed);
            Assert.Equal(1, list.Count);
            Assert.Equal(1, list.FileCount);

            // Clear reports the remaining sibling as the third removal.
            list.Clear();
            Assert.Same(sibling, _removed[2]);
            Assert.Equal(0, list.FileCount);
        }
    }
}
