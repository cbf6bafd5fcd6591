/*
 * Flat or Deep; FolderSettings maps Deep to ScanDeep being true.
 */
namespace BelleNex
{
    public enum FolderProcessingMode
    {
        Flat,
        Deep
    }
}
