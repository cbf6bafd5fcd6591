namespace BelleNex
{
    /// <summary>
    /// The log's settings as the log settings dialog edits them.
    /// </summary>
    public interface IEventLogSettings
    {
        string FilePath { get; set; }
        int Limit { get; set; }
        bool ExtendedErrors { get; set; }
    }
}
