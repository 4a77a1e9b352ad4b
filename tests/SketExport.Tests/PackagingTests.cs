/*
 * Checks OutputPackager on a small temp tree: the zip holds every file byte for byte, and
 * publishing twice makes a second folder instead of overwriting. Also checks Crc32 against the
 * standard CRC-32 check value.
 */
using System.IO.Compression;
using System.Text;
using SketExport.Core;

namespace SketExport.Tests;

public class PackagingTests
{
    [Fact]
    public void CreateVerifiedZip_HoldsEveryFileWithTheSameBytes_AndPublishNeverOverwrites()
    {
        string root = Path.Combine(Path.GetTempPath(), "sketexport-test-" + Guid.NewGuid().ToString("N"));
        string src = Path.Combine(root, "src");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "a.json"), "{}");
        // 5000 bytes of (i * 7) truncated to a byte give content that is neither empty nor
        // constant.
        File.WriteAllBytes(Path.Combine(src, "sub", "b.bin"), Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
        try
        {
            string zipPath = Path.Combine(root, "out.zip");
            OutputPackager.CreateVerifiedZip(src, zipPath);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Entry names are relative to the source root and use '/' as the separator.
                Assert.Equal(new[] { "a.json", "sub/b.bin" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                foreach (var e in zip.Entries)
                {
                    using var s = e.Open();
                    var copy = new MemoryStream();
                    s.CopyTo(copy);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(src, e.FullName)), copy.ToArray());
                }
            }

            string target = Path.Combine(root, "export");
            Assert.Equal(target, OutputPackager.PublishDirectory(src, target));
            // The target now exists, so the second publish must return " (2)" and leave the first
            // copy alone.
            Assert.Equal(target + " (2)", OutputPackager.PublishDirectory(src, target));
            Assert.True(File.Exists(Path.Combine(target + " (2)", "sub", "b.bin")));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public void Crc32_IsTheZipCrc_AndContinuesAFinishedValue()
    {
        var data = Encoding.ASCII.GetBytes("123456789");
        // 0xCBF43926 is the standard CRC-32 check value for the ASCII string "123456789".
        Assert.Equal(0xCBF43926u, Crc32.Update(0, data));
        // Splits the data 4 + 5 to prove that a finished CRC can be continued.
        Assert.Equal(0xCBF43926u, Crc32.Update(Crc32.Update(0, data.AsSpan(0, 4)), data.AsSpan(4)));
        Assert.Equal(0xCBF43926u, Crc32.OfStream(new MemoryStream(data)));
    }
}
