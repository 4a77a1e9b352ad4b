/*
 * Tests BabylonViewer against real registry entries. Fake ProgIds are listed under the current
 * user's .glb OpenWithProgids key, each with an AppUserModelID, and they are removed again in a
 * finally block.
 */
using Microsoft.Win32;

namespace SketExport.Tests;

public class BabylonViewerTests
{
    private const string OpenWith = @"Software\Classes\.glb\OpenWithProgids";

    /// <summary>
    /// Registers progId as a value name in OpenWithProgids, with empty data, and gives it an
    /// AppUserModelID under ClassesRoot\progId\Application, the two places FindProgId is expected
    /// to read.
    /// </summary>
    private static void Register(string progId, string aumid)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(OpenWith)) k.SetValue(progId, "");
        using (var k = Registry.ClassesRoot.CreateSubKey(progId + @"\Application")) k.SetValue("AppUserModelID", aumid);
    }

    [Fact]
    public void FindProgId_FindsTheSandboxStoreApp_AndPassesOverOthers()
    {
        var names = new[] { "SketExportTest.Desktop", "AppXSketExportTestOther", "AppXSketExportTestSandbox" };
        // A sandbox that stubs/install-sandbox registered on this machine stays found.
        string? installed = BabylonViewer.FindProgId();
        try
        {
            Register(names[0], "sandbox.babylonjs.com-desktop");
            Register(names[1], "other.example.com-1!App");
            // Neither ProgId must be picked: the first has the sandbox prefix but a different
            // suffix, and the second has another host. The result must equal the value captured
            // before.
            Assert.Equal(installed, BabylonViewer.FindProgId());

            Register(names[2], "sandbox.babylonjs.com-1A2B3C!App");
            // The fake sandbox entry must now be found, unless a real installed one is returned in
            // its place.
            Assert.Contains(BabylonViewer.FindProgId(), new[] { names[2], installed ?? names[2] });
        }
        finally
        {
            // Cleanup runs even after a failed assert. throwOnMissingValue and
            // throwOnMissingSubKey are false, so removing entries that were never written does not
            // throw.
            using (var k = Registry.CurrentUser.OpenSubKey(OpenWith, writable: true))
                foreach (var n in names) k?.DeleteValue(n, throwOnMissingValue: false);
            foreach (var n in names) Registry.ClassesRoot.DeleteSubKeyTree(n, throwOnMissingSubKey: false);
        }
    }

    [Fact]
    public void TryOpen_ReportsAMissingFile()
    {
        // A fresh GUID name makes sure the file does not exist.
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".glb");
        Assert.False(BabylonViewer.TryOpen(missing, out string error));
        Assert.Equal("Fichier introuvable : " + missing, error);
    }
}
