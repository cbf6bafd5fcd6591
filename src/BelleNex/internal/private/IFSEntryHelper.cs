/*
 * An internal contract with a single markAsDeleted call for implementing entries.
 */
namespace BelleNex.@internal.@private
{
    internal interface IFSEntryHelper
    {
        void markAsDeleted();
    }
}
