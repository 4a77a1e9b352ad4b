namespace SketExport.Core;

/// <summary>CRC-32 des archives ZIP (polynôme réfléchi 0xEDB88320).</summary>
public static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    /// <summary>
    /// Continues a finished CRC value (0 for no data), so Update(Update(0, a), b) is the CRC of a
    /// then b.
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        uint c = ~crc;
        foreach (byte b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }

    /// <summary>Reads the stream to its end.</summary>
    public static uint OfStream(Stream s)
    {
        var buf = new byte[80 * 1024];
        uint crc = 0;
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0) crc = Update(crc, buf.AsSpan(0, n));
        return crc;
    }

    public static uint OfFile(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        return OfStream(s);
    }
}
