namespace BelleNex
{
    /// <summary>
    /// What IFileContentProcessor.Close writes; 0 writes nothing.
    /// </summary>
    public enum WriteLogMode
    {
        WriteLastEntry = 1
    }
}
