using System.Text.RegularExpressions;

namespace SketExport.Core;

/// <summary>
/// Modes d'origine des données.
/// </summary>
public enum SourceMode
{
    Local,
    Hybrid,
    Url,
}

/// <summary>Fichier source entrant dans la conversion, quelle que soit son origine.</summary>
public sealed record SourceFile(
    string Path,        // copie de travail locale
    string Name,        // nom d'origine
    string Origin,      // "fichier", "dossier …", "HAR …" ou "ZIP …"
    string? SourceUrl,  // URL d'origine, si connue
    long Size,
    string? Note);      // observation (ex. réparation appliquée)

/// <summary>
/// Reconnaissance de l'identifiant des pages de modèle Sketchfab.
/// </summary>
public static class SketchfabUrl
{
    // /3d-models/<slug-optionnel>-<uid> ou /<lang>/3d-models/<slug>-<uid>
    private static readonly Regex ModelPage = new(
        @"^/(?:[a-z]{2}(?:-[A-Za-z]{2})?/)?3d-models/(?:(?<slug>[^/?#]+?)-)?(?<uid>[0-9a-f]{32})/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Also accepts the /models/&lt;uid&gt; and /models/&lt;uid&gt;/embed forms, which carry no
    /// slug.
    /// </summary>
    private static readonly Regex ModelEmbed = new(
        @"^/models/(?<uid>[0-9a-f]{32})(?:/embed)?/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool TryParse(string? text, out string uid, out string? slug)
    {
        uid = "";
        slug = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Relative or malformed text is rejected before any host or path check.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        var host = u.Host.ToLowerInvariant();
        if (host != "sketchfab.com" && host != "www.sketchfab.com") return false;
        var m = ModelPage.Match(u.AbsolutePath);
        if (!m.Success) m = ModelEmbed.Match(u.AbsolutePath);
        if (!m.Success) return false;
        uid = m.Groups["uid"].Value.ToLowerInvariant();
        slug = m.Groups["slug"].Success ? m.Groups["slug"].Value : null;
        return true;
    }

    public static bool IsModelUrl(string? text) => TryParse(text, out _, out _);
}
