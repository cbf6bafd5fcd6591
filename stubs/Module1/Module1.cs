// Stand-in for Module1, the native engine module that Helper.cs and SoundLevelNormalizer.cs call and
// that is not in these sources. It keeps whether the engine exists, nothing more; there is no native
// about dialog.

/// <summary>
/// The native engine module, under the names its callers use.
/// </summary>
public static class Module1
{
    private static readonly object _lock = new object();
    // The engine exists between kx(lr()) and lq().
    private static bool _created;

    /// <summary>
    /// The native about dialog: none here, so it shows nothing and returns false.
    /// </summary>
    public static unsafe bool mf(void* hwnd, int lcid)
    {
        return false;
    }

    /// <summary>
    /// Gives what kx needs to create the engine.
    /// </summary>
    public static bool lr()
    {
        return true;
    }

    /// <summary>
    /// Creates the engine.
    /// </summary>
    public static void kx(bool create)
    {
        lock (_lock) _created = create;
    }

    /// <summary>
    /// Destroys the engine.
    /// </summary>
    public static void lq()
    {
        lock (_lock) _created = false;
    }
}
