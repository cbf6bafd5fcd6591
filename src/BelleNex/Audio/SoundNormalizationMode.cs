namespace BelleNex.Audio
{
    /// <summary>
    /// Level a folder's files are normalized by: peak, RMS, or loudness after ITU-R BS.1770-3.
    /// </summary>
    public enum SoundNormalizationMode
    {
        PeakMode,
        RmsMode,
        BS1770_3
    }
}
