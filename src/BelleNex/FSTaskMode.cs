using System;

namespace BelleNex
{
    // Optimized for bit masking operation
    [Flags]
    internal enum FSTaskMode : byte
    {
        /// <summary>
        /// Flat is zero, so HasFlag(Flat) is always true; test the Deep bit instead.
        /// </summary>
        Flat = 0x00,
        Deep = 0x01, // FolderProcessingMode
        ForceFileProcessing = 0x02
    }

}
