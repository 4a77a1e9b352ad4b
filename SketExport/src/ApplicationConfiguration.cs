/// <summary>
/// Window-form bootstrap: visual styles, default text rendering and system-aware DPI.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any control or window is created, or the setting does not apply to them.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
