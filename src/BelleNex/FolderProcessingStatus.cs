/*
 * Four processing status values for a folder; Idle is the zero default.
 */
namespace BelleNex
{
    public enum FolderProcessingStatus
    {
        Idle,
        Scanning,
        ProcessingFile,
        Waiting,
    }
}
