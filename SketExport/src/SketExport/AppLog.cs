namespace SketExport;

/// <summary>
/// Plain-text diagnostic log for release (Windows subsystem) builds, where there is no
/// console to write to and an unhandled exception would otherwise just kill the process.
/// </summary>
internal static class AppLog
{
    /// <summary>
    /// Serializes appends so concurrent writers cannot interleave lines or collide on the file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>%LocalAppData%\SketExport\logs</summary>
    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SketExport", "logs");

    /// <summary>
    /// Appends one timestamped line. Never throws on I/O or access errors, so logging
    /// cannot crash the app, least of all from an exception handler.
    /// </summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                // Recreated on every write so a deleted log folder does not silence logging.
                Directory.CreateDirectory(Dir);
                // One file per local day, e.g. sketexport-2024-05-01.log; each line is prefixed
                // with HH:mm:ss.
                File.AppendAllText(
                    Path.Combine(Dir, $"sketexport-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
