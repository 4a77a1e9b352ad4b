/*
 * Builds a model folder holding a damaged loose file, nested ZIPs and a HAR capture. The tests
 * then check that WorkspaceImporter lists each imported file with its origin, applies repairs
 * according to their confidence, reports duplicates and empty responses, and throws on unreadable
 * input. Each test instance owns a fresh temp root, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SketExport.Core;

namespace SketExport.Tests;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// A PNG signature followed by bytes at or above 0x80, so a Windows-1252 round trip changes the
    /// file and the repair has a signature to find.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0xE9, 0x80, 0x9F, 0xFF };
    /// <summary>
    /// No known signature, so repairing it can only reach medium confidence.
    /// </summary>
    private static readonly byte[] Raw = { 0x10, 0xE9, 0x80, 0x41, 0xFF, 0x00, 0xC3 };
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sketexport-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>Bytes read as Windows-1252 text, then written back as UTF-8.</summary>
    internal static string AsCp1252(byte[] data) => Encoding.GetEncoding(1252).GetString(data);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static void Zip(string path, params (string Name, byte[] Data)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
            using (var s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
    }

    private string Model()
    {
        string dir = Path.Combine(_root, "modele");
        Directory.CreateDirectory(dir);
        // Each Raw byte becomes one Latin-1 char and then UTF-8, so every byte from 0x80 up grows
        // to two bytes: the 7-byte Raw becomes 11 bytes on disk.
        File.WriteAllBytes(Path.Combine(dir, "loose.bin"), Encoding.UTF8.GetBytes(Encoding.GetEncoding("ISO-8859-1").GetString(Raw)));
        // The .doc files here and inside inner.zip are absent from the expected list, so
        // non-candidate names are skipped.
        File.WriteAllText(Path.Combine(dir, "readme.doc"), "ignoré");
        var gz = new byte[] { 0x1F, 0x8B, 8, 0 };
        string inner = Path.Combine(_root, "inner.zip");
        // inner.zip is stored inside pack.zip. Its deep/file.binz is expected as "ZIP inner.zip
        // file.binz", so nested archives are read and folder parts dropped from the name.
        Zip(inner, ("deep/file.binz", gz), ("notes.doc", gz));
        Zip(Path.Combine(dir, "pack.zip"), ("file.binz", gz), ("inner.zip", File.ReadAllBytes(inner)));
        // Four HAR entries: a base64 PNG, the same PNG damaged as Windows-1252 text, a repeat of
        // the first URL, and a response with no content. image.png appears only once in the
        // expected list.
        var har = new
        {
            log = new
            {
                entries = new object[]
                {
                    new { request = new { url = "https://cdn.example/a/image.png?v=1" }, response = new { content = new { mimeType = "image/png", text = Convert.ToBase64String(Png), encoding = "base64" } } },
                    new { request = new { url = "https://cdn.example/b/texture.png" }, response = new { content = new { mimeType = "image/png", text = AsCp1252(Png) } } },
                    new { request = new { url = "https://cdn.example/a/image.png?v=1" }, response = new { content = new { mimeType = "image/png", text = Convert.ToBase64String(Png), encoding = "base64" } } },
                    new { request = new { url = "https://cdn.example/api" }, response = new { content = new { mimeType = "application/json" } } },
                },
            },
        };
        File.WriteAllText(Path.Combine(dir, "capture.har"), JsonSerializer.Serialize(har));
        return dir;
    }

    [Fact]
    public void Add_ListsEveryFileWithItsOrigin_AndRepairsWhatIsSure()
    {
        var said = new List<string>();
        // said.Add collects every logged message so it can be compared with importer.Messages.
        var importer = new WorkspaceImporter(Path.Combine(_root, "work"), said.Add);
        importer.Add(Model());

        Assert.Equal(new[]
            {
                "HAR capture.har image.png", "HAR capture.har texture.png",
                "ZIP inner.zip file.binz", "ZIP pack.zip file.binz", "dossier modele loose.bin",
            },
            importer.Files.Select(f => f.Origin + " " + f.Name).OrderBy(s => s, StringComparer.Ordinal));
        var texture = importer.Files.Single(f => f.Name == "texture.png");
        Assert.Equal("https://cdn.example/b/texture.png", texture.SourceUrl);
        // High confidence: the .png extension and the recovered PNG signature agree, so the repair
        // is applied.
        Assert.StartsWith("Corrigé (confiance élevée)", texture.Note);
        Assert.Equal(Png, File.ReadAllBytes(texture.Path));
        Assert.Equal(Png, File.ReadAllBytes(importer.Files.Single(f => f.Name == "image.png").Path));
        var loose = importer.Files.Single(f => f.Name == "loose.bin");
        // loose.bin can only be repaired at medium confidence, so by default it is noted but its
        // file keeps the damaged bytes.
        Assert.StartsWith("Correction possible NON appliquée", loose.Note);
        Assert.NotEqual(Raw, File.ReadAllBytes(loose.Path));
        Assert.Contains(said, m => m.Contains("1 réponse(s) sans contenu"));
        Assert.Contains(said, m => m.StartsWith("Plusieurs fichiers « file.binz » (2)"));
        Assert.Equal(said, importer.Messages);

        // A missing path throws rather than being skipped.
        Assert.Throws<FileNotFoundException>(() => importer.Add(Path.Combine(_root, "absent")));
    }

    [Fact]
    public void Add_AppliesMediumRepairsOnlyWhenAsked()
    {
        var importer = new WorkspaceImporter(Path.Combine(_root, "work")) { ApplyMediumRepairs = true };
        importer.Add(Path.Combine(Model(), "loose.bin"));
        var loose = Assert.Single(importer.Files);
        // With medium repairs applied, Size is the repaired length, 7, not the 11 damaged bytes; a
        // single file's origin is "fichier".
        Assert.Equal(("fichier", (long)Raw.Length), (loose.Origin, loose.Size));
        Assert.StartsWith("Corrigé (confiance moyenne, demandé)", loose.Note);
        Assert.Equal(Raw, File.ReadAllBytes(loose.Path));
    }

    [Fact]
    public void Add_ThrowsInvalidDataForAnUnreadableHarOrZip()
    {
        Directory.CreateDirectory(_root);
        var importer = new WorkspaceImporter(Path.Combine(_root, "work"));
        // HTML saved as .har or .zip must raise InvalidDataException naming the file in « ».
        foreach (var name in new[] { "bad.har", "bad.zip" })
        {
            File.WriteAllText(Path.Combine(_root, name), "<html>pas une archive</html>");
            var x = Assert.Throws<InvalidDataException>(() => importer.Add(Path.Combine(_root, name)));
            Assert.Contains("« " + name + " »", x.Message);
        }
        // A HAR whose log has no entries array is rejected as well.
        File.WriteAllText(Path.Combine(_root, "empty.har"), "{\"log\":{}}");
        Assert.Throws<InvalidDataException>(() => importer.Add(Path.Combine(_root, "empty.har")));
    }
}
