/*
 * Lists the four possible results of adding a folder.
 */
namespace BelleNex
{
    public enum AddFolderResult
    {
        NewFolder,
        ChildExist,
        ParentExist,
        AlreadyExist
    }
}
