using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SketExport;

/// <summary>
/// Babylon.js Sandbox is installed as a store app, so it has no .exe path to spawn.
/// The file is opened through ShellExecuteEx with the app's registered ProgID passed
/// as lpClass, so the shell launches that app for the file directly.
/// </summary>
public static class BabylonViewer
{
    public const string SandboxUrl = "https://sandbox.babylonjs.com/";
    private const string PackageMarker = "sandbox.babylonjs.com";

    public const string InstallHelp =
        "Babylon.js Sandbox n'est pas installé sur ce PC.\n\n" +
        "SketExport va ouvrir sandbox.babylonjs.com dans Edge. Pour l'installer :\n" +
        " 1. cliquez sur l'icône « Installer » à droite de la barre d'adresse\n" +
        "    (ou menu ··· › Applications › Installer ce site en tant qu'application) ;\n" +
        " 2. confirmez « Installer ».\n\n" +
        "Ensuite, SketExport ouvrira chaque GLB converti dans cette application. " +
        "Ouvrir la page d'installation maintenant ?";

    private static readonly string[] Extensions = { ".glb", ".gltf", ".obj" };
    /// <summary>
    /// SEE_MASK_CLASSNAME: without it the shell ignores lpClass and uses the default handler for
    /// the extension.
    /// </summary>
    private const uint SeeMaskClassName = 0x0000_0001;

    /// <summary>
    /// ProgID of the installed store app registered to open .glb, .gltf or .obj files
    /// whose AppUserModelID belongs to the sandbox, or null when none is installed.
    /// </summary>
    public static string? FindProgId()
    {
        foreach (var ext in Extensions)
        {
            // Per-user registrations are checked before machine-wide ones; the first matching
            // ProgID wins.
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using var owp = root.OpenSubKey(
                        @"Software\Classes\" + ext + @"\OpenWithProgids");
                    if (owp is null) continue;
                    foreach (var name in owp.GetValueNames())
                    {
                        // Only store-app ProgIDs are considered; classic desktop handlers are
                        // skipped.
                        if (!name.StartsWith("AppX", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Looked up in the merged classes view, since the ProgID may be registered
                        // in either hive.
                        using var app = Registry.ClassesRoot.OpenSubKey(name + @"\Application");
                        // AppUserModelID is matched by prefix, so any app whose ID starts with the
                        // sandbox host qualifies.
                        if (app?.GetValue("AppUserModelID") is string aumid
                            && aumid.StartsWith(PackageMarker, StringComparison.OrdinalIgnoreCase))
                            return name;
                    }
                }
                catch (Exception ex) when (
                    ex is System.Security.SecurityException or
                    UnauthorizedAccessException or IOException)
                {
                    // Try the next hive rather than failing the detection.
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Each call rescans the registry; nothing is cached, so an install made while running is
    /// picked up.
    /// </summary>
    public static bool IsInstalled => FindProgId() is not null;

    public static bool TryOpen(string file, out string error)
    {
        error = "";
        if (!File.Exists(file))
        {
            error = "Fichier introuvable : " + file;
            return false;
        }

        // Re-detected on every open so a viewer removed after startup yields an error instead of a
        // failed launch.
        var progId = FindProgId();
        if (progId is null)
        {
            error = "Babylon.js Sandbox n'est pas installé.";
            return false;
        }

        var info = new ShellExecuteInfo
        {
            cbSize = Marshal.SizeOf<ShellExecuteInfo>(),
            fMask = SeeMaskClassName,
            lpVerb = "open",
            lpFile = file,
            lpClass = progId,
            nShow = 1, // SW_SHOWNORMAL
        };
        // On failure the Win32 error must be read immediately, before any other call can overwrite
        // it.
        if (ShellExecuteEx(ref info)) return true;

        error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
        return false;
    }

    /// <summary>
    /// Opens the sandbox page in Edge so the user can install it, falling back to the
    /// default browser when Edge cannot be started.
    /// </summary>
    public static void OpenInstallPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo("msedge.exe", SandboxUrl) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // Opening the bare URL lets the shell pick the default browser.
            Process.Start(new ProcessStartInfo(SandboxUrl) { UseShellExecute = true });
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteEx(ref ShellExecuteInfo info);

    /// <summary>
    /// Field order and types mirror SHELLEXECUTEINFOW; reordering or dropping fields breaks the
    /// native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellExecuteInfo
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public string? lpVerb;
        public string lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public nint hInstApp;
        public nint lpIDList;
        public string? lpClass;
        /// <summary>
        /// Fields from here on are unused inputs or outputs but must stay to keep the struct size
        /// correct.
        /// </summary>
        public nint hkeyClass;
        public uint dwHotKey;
        public nint hIcon;
        public nint hProcess;
    }
}
