/*
 * Checks Latin1Repair.Analyze's three confidence levels and the inputs it leaves alone, its name
 * and signature helpers, and HarReader.SafeFileName.
 */
using System.Text;
using SketExport.Core;

namespace SketExport.Tests;

public class Latin1RepairTests
{
    /// <summary>
    /// Reproduces the damage: bytes read as Windows-1252 text, then written back as UTF-8.
    /// </summary>
    private static byte[] Damaged(byte[] data) => Encoding.UTF8.GetBytes(ImportTests.AsCp1252(data));

    [Fact]
    public void Analyze_IsHighOnlyWhenTheExpectedSignatureComesBack()
    {
        // 0x80 and 0x9C lie in 0x80–0x9F, so they come back through the Windows-1252 table rather
        // than the Latin-1 rule.
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x80, 0x9C, 0x00, 0x10 };
        // The uppercase ".JPG" still gives the expected "jpeg", since the extension is lowercased.
        var high = Latin1Repair.Analyze("photo.JPG", Damaged(jpeg));
        Assert.Equal(RepairConfidence.High, high.Confidence);
        Assert.Equal(jpeg, high.Repaired);

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        // A PNG signature comes back, but the .gif name expects GIF, so the repair is only Medium.
        Assert.Equal(RepairConfidence.Medium, Latin1Repair.Analyze("image.gif", Damaged(png)).Confidence);
        // A .bin name expects no signature, so a clean reversal is Medium at best.
        var medium = Latin1Repair.Analyze("data.bin", Damaged(new byte[] { 0x01, 0x8C, 0xE9 }));
        Assert.Equal(RepairConfidence.Medium, medium.Confidence);
        Assert.Equal(new byte[] { 0x01, 0x8C, 0xE9 }, medium.Repaired);
    }

    [Fact]
    public void Analyze_LeavesAloneWhatIsNotMojibake()
    {
        // Already starts with the gzip magic, so the trailing UTF-8 bytes are never examined.
        var gzip = new byte[] { 0x1F, 0x8B, 0x08, 0xC3, 0xA9 };
        foreach (var data in new[]
                 {
                     gzip,                                   // signature déjà là
                     new byte[] { 0x41, 0xE9, 0x41 },        // pas de l'UTF-8
                     Encoding.ASCII.GetBytes("plain text"),  // ASCII pur
                     Encoding.UTF8.GetBytes("a\u4E2Db"),     // caractère hors Latin-1 et Windows-1252
                 })
        {
            var a = Latin1Repair.Analyze("file.binz", data);
            Assert.Equal((RepairConfidence.None, (byte[]?)null), (a.Confidence, a.Repaired));
        }
    }

    [Fact]
    public void Names_AndSignatures()
    {
        Assert.True(Latin1Repair.IsCandidateName("model_file.BINZ"));
        Assert.False(Latin1Repair.IsCandidateName("scene.osgjs"));
        Assert.Equal("webp", Latin1Repair.KnownSignature(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WEBPVP8 ")));
        // WebP needs 12 bytes, with "WEBP" at offset 8, so "RIFF" alone is not enough.
        Assert.Equal("", Latin1Repair.KnownSignature(Encoding.ASCII.GetBytes("RIFF")));

        // Each of < > : and the control character becomes '_', and the trailing dots and spaces
        // are dropped.
        Assert.Equal("a_b__c_", HarReader.SafeFileName("a<b>:c\u0001. ."));
        // A reserved Windows device name gets a leading underscore.
        Assert.Equal("_com1.txt", HarReader.SafeFileName("com1.txt"));
        // ".." cannot stand as a name and becomes "_".
        Assert.Equal("_", HarReader.SafeFileName(".."));
    }
}
