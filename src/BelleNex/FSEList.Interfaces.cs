/*
 * Declares the shape of a file-system entry and a listener called when an entry is removed.
 */
namespace BelleNex
{
    internal interface IFSEntry
    {
        string FullName { get; }
        bool Exists { get; }
        bool IsAlive { get; }
    }

    internal interface IFSEListListener
    {
        void OnEntryRemoved(IFSEntry entry);
    }
}
