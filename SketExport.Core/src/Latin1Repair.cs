using System.Text;

namespace SketExport.Core;

/// <summary>Résultat de l'analyse d'un fichier binaire abîmé par un double encodage.</summary>
public sealed record RepairAnalysis(RepairConfidence Confidence, byte[]? Repaired, string Reason);

/// <summary>
/// Réparation du mojibake UTF-8-latin1 : un fichier binaire lu comme texte Latin-1 /
/// Windows-1252 puis réécrit en UTF-8 (chaque octet à partir de 0x80 devenu deux ou trois
/// octets). Chaque caractère est ramené à son octet d'origine.
/// </summary>
public static class Latin1Repair
{
    private static readonly HashSet<string> CandidateExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".binz", ".bin", ".gz", ".png", ".jpg", ".jpeg", ".webp", ".gif",
    };

    /// <summary>
    /// Windows-1252 from 0x80 to 0x9F; the five unassigned places hold their own Latin-1 control
    /// character, which the Latin-1 rule already maps back.
    /// </summary>
    private const string Cp1252High =
        "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F" +
        "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";

    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>"png", "jpeg", "webp", "gif" or "gzip" from the leading magic bytes, "" for none.</summary>
    public static string KnownSignature(ReadOnlySpan<byte> head)
    {
        if (head.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "png";
        if (head.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "jpeg";
        if (head.Length >= 12 && head.StartsWith("RIFF"u8) && head.Slice(8, 4).SequenceEqual("WEBP"u8)) return "webp";
        if (head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8)) return "gif";
        if (head.StartsWith(new byte[] { 0x1F, 0x8B })) return "gzip";
        return "";
    }

    /// <summary>Binary types that the importer takes; its text types are never candidates.</summary>
    public static bool IsCandidateName(string name) => CandidateExtensions.Contains(Path.GetExtension(name));

    private static string ExpectedSignature(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "png",
        ".jpg" or ".jpeg" => "jpeg",
        ".webp" => "webp",
        ".gif" => "gif",
        ".binz" or ".gz" => "gzip",
        _ => "",
    };

    public static RepairAnalysis Analyze(string name, byte[] data)
    {
        if (KnownSignature(data) != "")
            return new(RepairConfidence.None, null, "signature déjà valide, rien à corriger");
        string text;
        try { text = StrictUtf8.GetString(data); }
        catch (DecoderFallbackException) { return new(RepairConfidence.None, null, "contenu non UTF-8 : pas de double encodage"); }
        // Every non-ASCII UTF-8 sequence is shorter in chars than in bytes.
        if (text.Length == data.Length)
            return new(RepairConfidence.None, null, "contenu ASCII pur : rien d'altéré");

        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int high;
            if (c <= 0xFF) bytes[i] = (byte)c;
            else if ((high = Cp1252High.IndexOf(c)) >= 0) bytes[i] = (byte)(0x80 + high);
            else return new(RepairConfidence.None, null, $"caractère U+{(int)c:X4} sans octet Latin-1/Windows-1252 : pas de double encodage");
        }

        string expected = ExpectedSignature(name), found = KnownSignature(bytes);
        if (expected != "" && found == expected)
            return new(RepairConfidence.High, bytes, $"signature {found.ToUpperInvariant()} retrouvée en ramenant l'UTF-8 aux octets Latin-1/Windows-1252");
        return new(RepairConfidence.Medium, bytes, found == ""
            ? "UTF-8 ramenable aux octets Latin-1/Windows-1252, sans signature pour le confirmer"
            : $"UTF-8 ramenable aux octets Latin-1/Windows-1252, mais la signature {found.ToUpperInvariant()} ne correspond pas à l'extension");
    }
}
