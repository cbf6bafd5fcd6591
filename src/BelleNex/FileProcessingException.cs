using System;

namespace BelleNex
{
    /// <summary>
    /// A file that can't be processed. The message is a key (COMPRESSED, NOINDEX, NOSOUND,
    /// NOTSUPPORTED, INVALID, NODECODER) shown through FolderScaner.Substitute.
    /// </summary>
    public class FileProcessingException : Exception
    {
        public FileProcessingException(string key)
            : base(key)
        {
        }
    }
}
