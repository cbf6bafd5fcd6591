using System;
using System.Diagnostics;
using System.IO;
namespace BelleNex {
	/// <summary>
	/// Struct of file or folder path.
	/// Structure always holds complete path.
	/// Folder path always ends with directory separator.
	/// File path never ends with directory separator.
	/// If this struct was created with Create() method, than path points to existing
	/// entry (folder or file)
	/// </summary>
	[DebuggerDisplay("{InvariantValue}")]
	public struct FSPath : IEquatable<FSPath>, IComparable<FSPath> {

		/// <summary>
		/// Holds a null value, so IsDirectory is false and IsChildOf and FindCommonParent reject
		/// it.
		/// </summary>
		public static readonly FSPath Empty;

		private String _value;

		static FSPath() {
			FSPath.Empty._value = null;
		}

		/// <summary>
		/// Creates folder path from string. 
		/// String can end with any char.
		/// </summary>
		/// <param name="path">Folder path. Can be relative path</param>
		/// <returns>Structure for path</returns>
		public static FSPath CreateFolderPath(String path) {
			// Relative paths resolve against the current directory. Example: "C:\Music" becomes
			// "C:\Music\".
			path = Path.GetFullPath(path);
			if(path[path.Length - 1] != Path.DirectorySeparatorChar) {
				path = path + Path.DirectorySeparatorChar;
			}
			return new FSPath(path);
		}

		/// <summary>
		/// Creates file path from string. 
		/// String can end with any char, but DirectorySeparatorChar.
		/// </summary>
		/// <param name="path">File path. Can be relative path</param>
		/// <returns>Structure for path</returns>
		public static FSPath CreateFilePath(String path) {
			// Example: "C:\Music\a.mp3\" becomes "C:\Music\a.mp3".
			path = Path.GetFullPath(path);
			if(path[path.Length - 1] == Path.DirectorySeparatorChar) {
				path = path.Remove(path.Length - 1);
			}
			return new FSPath(path);
		}

		/// <summary>
		/// Creates path from string. 
		/// String can end with any char.
		/// </summary>
		/// <param name="path">File or folder path. Can be relative path</param>
		/// <returns>Structure for path</returns>
		/// <exception cref="System.ArgumentException">Path can not exesult in device</exception>
		/// <exception cref="System.IO.FileNotFoundException"/>
		/// <exception cref="System.NotSupportedException"/> 
		/// <exception cref="System.NotSupportedException"/>
		/// <exception cref="System.UnauthorizedAccessException"/> 
		/// <exception cref="System.ArgumentNullException"/>
		/// <exception cref="System.ArgumentException"/>
		/// <exception cref="System.ArgumentOutOfRangeException"/>
		/// <exception cref="System.IO.PathTooLongException"/>
		/// <exception cref="System.Security.SecurityException"/> 
		public static FSPath Create(String path) {
			// Reading the attributes requires the entry to exist. Devices are rejected, and only
			// directories get a trailing separator.
			path = Path.GetFullPath(path);
			FileAttributes fileAttributes = File.GetAttributes(path);
			if((fileAttributes & FileAttributes.Device) != 0) {
				throw new ArgumentException("Can't be device.");
			}
			if((fileAttributes & FileAttributes.Directory) != 0) {
				path = new DirectoryInfo(path).FullName;
				if(path[path.Length - 1] != Path.DirectorySeparatorChar) {
					path = path + Path.DirectorySeparatorChar;
				}
			}
			return new FSPath(path);
		}

		private FSPath(String value) {
			_value = value;
		}

		/// <summary>
		/// Relies on the rule that only folder paths end with a separator.
		/// </summary>
		public Boolean IsDirectory {
			get { return _value != null && _value[_value.Length - 1] == Path.DirectorySeparatorChar; }
		}

		public String Value {
			get { return _value; }
		}

		public String InvariantValue {
			get { return _value.ToLowerInvariant(); }
		}

		/// <summary>
		/// Any failure, such as a missing entry, yields 0.
		/// </summary>
		public FileAttributes FileAttributes {
			get {
				try {
					return File.GetAttributes(_value);
				} catch {
					return 0;
				}
			}
		}


		public Boolean Equals(FSPath other) {
			return 0 == this.CompareTo(other);
		}

		/// <summary>
		/// Case-insensitive. A null value sorts before any path, and two nulls compare equal.
		/// </summary>
		public int CompareTo(FSPath other) {
			return String.Compare(_value, other._value, true);
		}

		public static int Compare(String path1, String path2) {
			return String.Compare(path1, path2, true);
		}

		/// <summary>
		/// Plain prefix test on the folder path with its separator. "C:\Musical\x" is not a child
		/// of "C:\Music\", while a folder counts as a child of itself.
		/// </summary>
		public Boolean IsChildOf(FSPath path) {
			if(_value == null) {
				throw new InvalidOperationException("Path is empty.");
			}
			if(path._value == null) {
				throw new ArgumentException("Path can not be empty", "path");
			}

			int length = path._value.Length;
			if(path._value[length - 1] != Path.DirectorySeparatorChar) {
				throw new ArgumentException("Path must be a directory", "path");
			}
			return 0 == String.Compare(_value, 0, path._value, 0, length, true);
		}

		/// <summary>
		/// Keeps the prefix up to the last separator the two paths share. Example: "C:\Music\a.mp3"
		/// and "C:\Music\Rock\b.mp3" give "c:\music\", lowercased.
		/// </summary>
		public static FSPath FindCommonParent(FSPath path1, FSPath path2) {
			if(path1._value == null) {
				throw new ArgumentException("Path can not be empty.", "path1");
			}
			if(path2._value == null) {
				throw new ArgumentException("Path can not be empty.", "path2");
			}
			int maxLength = -1;
			int maxCommonLength = Math.Min(path1._value.Length, path2._value.Length);
			for(int i = 0; i < maxCommonLength; i++) {
				if(0 != String.Compare(path1._value, i, path2._value, i, 1, true)) {
					break;
				}
				if(path1._value[i] == Path.DirectorySeparatorChar) {
					maxLength = i;
				}
			}
			// No shared separator, as with paths on different drives, gives Empty.
			if(maxLength < 0) {
				return FSPath.Empty;
			}
			return new FSPath(path1._value.Substring(0, maxLength + 1).ToLowerInvariant());
		}

	} // struct FSPath
} // namespace BelleNex
