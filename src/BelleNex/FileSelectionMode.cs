/*
 * A choice between selecting folders or files; Folders is the default.
 */
namespace BelleNex
{
    public enum FileSelectionMode
    {
        Folders,
        Files
    }

}
