using System.IO.Compression;

namespace SketExport.Core;

/// <summary>
/// Import des sources locales : fichiers isolés, dossiers, archives .zip et
/// fichiers .har, <b>sans aucun chemin global</b> — chaque élément est copié dans
/// son propre sous-dossier du répertoire de travail, pour que des sources
/// arrivant de plusieurs endroits à la fois ne se mélangent jamais.
///
/// L'origine de chaque fichier est conservée : local, HAR (avec son URL
/// d'origine), ZIP, correction de mojibake éventuelle.
/// </summary>
public sealed class WorkspaceImporter
{
    // Types de fichier qui intéressent la conversion.
    private static readonly HashSet<string> ImportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".binz", ".bin", ".gz", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".json",
        ".html", ".htm", ".js", ".mjs", ".txt", ".osgjs",
    };

    private readonly string _root;
    private readonly Action<string> _log;
    /// <summary>
    /// Shared counter for numbered slots; each imported item gets its own folder "src/0001",
    /// "src/0002"…
    /// </summary>
    private int _seq;

    public WorkspaceImporter(string workspaceDir, Action<string>? log = null)
    {
        _root = workspaceDir;
        Directory.CreateDirectory(_root);
        _log = log ?? (_ => { });
    }

    public bool ApplyMediumRepairs { get; set; }

    public List<SourceFile> Files { get; } = new();
    public List<string> OriginalInputs { get; } = new();   // chemins complets des éléments ajoutés
    public List<string> Messages { get; } = new();

    private void Say(string m) { Messages.Add(m); _log(m); }

    public void Clear()
    {
        Files.Clear();
        OriginalInputs.Clear();
        Messages.Clear();
    }

    /// <summary>
    /// Ajoute un fichier, un dossier, un .zip ou un .har, puis signale les
    /// fichiers de modèle (<c>file.binz</c>, <c>model_file.binz</c>,
    /// <c>model_file_wireframe.binz</c>) importés en plusieurs exemplaires.
    /// </summary>
    public void Add(string path)
    {
        string full = Path.GetFullPath(path);
        // The same full path added twice, ignoring case, is reported and skipped rather than
        // imported again.
        if (OriginalInputs.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            Say("Déjà ajouté : " + full);
            return;
        }

        if (Directory.Exists(full))
        {
            OriginalInputs.Add(full);
            AddDirectory(full);
        }
        else if (File.Exists(full))
        {
            OriginalInputs.Add(full);
            AddFile(full, Path.GetFileName(full), origin: "fichier", depth: 0);
        }
        else
            throw new FileNotFoundException("Introuvable : " + full, full);

        // Checked after every addition, so duplicates spread across several inputs are also
        // reported.
        WarnDuplicates();
    }

    private string NewSlot() => Path.Combine(_root, "src", (++_seq).ToString("D4"));

    private void AddDirectory(string dir)
    {
        int found = 0, skipped = 0;
        foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            string ext = Path.GetExtension(f);
            // .har and .zip are not in ImportedExtensions but are kept here so AddFile can expand
            // them.
            if (!ImportedExtensions.Contains(ext) && !ext.Equals(".har", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }
            AddFile(f, Path.GetFileName(f), origin: "dossier " + Path.GetFileName(dir), depth: 0);
            found++;
        }
        Say($"Dossier « {Path.GetFileName(dir)} » : {found} fichier(s) retenu(s), {skipped} ignoré(s) (type sans intérêt pour la conversion).");
    }

    private void AddFile(string source, string name, string origin, int depth)
    {
        string ext = Path.GetExtension(name).ToLowerInvariant();

        if (ext == ".har")
        {
            // Each HAR is extracted into a fresh slot, so its files never collide with other
            // sources.
            var extraction = HarReader.Extract(source, Path.Combine(NewSlot(), "har"), Say);
            foreach (var w in extraction.Warnings) Say(w);
            foreach (var f in extraction.Files)
                Files.Add(new SourceFile(f.Path, f.Name,
                                         Origin: "HAR " + Path.GetFileName(source),
                                         SourceUrl: f.Url, Size: f.Size, Note: f.Note));
            return;
        }

        if (ext == ".zip")
        {
            // depth counts nesting: a ZIP inside a ZIP is expanded, but a third level is skipped.
            if (depth >= 2) { Say("ZIP imbriqué trop profondément, ignoré : " + name); return; }
            AddZip(source, name, depth);
            return;
        }

        if (!ImportedExtensions.Contains(ext))
        {
            Say("Type de fichier non pris en charge, ignoré : " + name);
            return;
        }

        // Copie sous un nom sûr dans le tas de travail : les fichiers extraits
        // d'un ZIP et ceux fournis directement ont le même traitement ensuite.
        string workCopy = Path.Combine(NewSlot(), SafeLeaf(name));
        Directory.CreateDirectory(Path.GetDirectoryName(workCopy)!);
        File.Copy(source, workCopy, overwrite: false);
        FinishFile(workCopy, name, origin);
    }

    private static string SafeLeaf(string name) => HarReader.SafeFileName(Path.GetFileName(name));

    /// <summary>
    /// Extrait les fichiers pris en charge d'une archive ZIP variée (profondeur,
    /// doublons par nom, dossier racine quelconque). Le total décompressé est
    /// plafonné contre les archives-bombes ; les entrées chiffrées ou corrompues
    /// donnent un message clair.
    /// </summary>
    private void AddZip(string zipPath, string zipName, int depth)
    {
        long totalBytes = 0;
        // The limit uses the declared uncompressed sizes, summed before each entry is extracted.
        const long maxTotal = 8L * 1024 * 1024 * 1024;   // 8 Go décompressés
        int taken = 0;
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name or a trailing slash and contain no data.
                if (entry.FullName.EndsWith('/') || entry.Name.Length == 0) continue;   // dossier
                totalBytes += entry.Length;
                if (totalBytes > maxTotal)
                    throw new InvalidDataException(
                        $"Le ZIP « {zipName} » dépasse {maxTotal / (1024 * 1024 * 1024)} Go une fois décompressé : import interrompu par sécurité.");

                // Only the leaf name is used: the entry's folder path is dropped and each file
                // goes into its own slot, so equal names cannot overwrite each other.
                string leaf = SafeLeaf(entry.Name);
                string ext = Path.GetExtension(leaf).ToLowerInvariant();
                if (!ImportedExtensions.Contains(ext) && ext != ".har" && ext != ".zip") continue;

                string extracted = Path.Combine(NewSlot(), leaf);
                Directory.CreateDirectory(Path.GetDirectoryName(extracted)!);
                using (var s = entry.Open())
                using (var o = new FileStream(extracted, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
                    s.CopyTo(o);

                AddFileFromExtracted(extracted, leaf, origin: "ZIP " + zipName, depth: depth + 1);
                taken++;
            }
        }
        catch (InvalidDataException x)
        {
            // Wraps ZIP errors, including the size-limit error above, with the archive name for
            // the user.
            throw new InvalidDataException("Archive ZIP illisible ou corrompue « " + zipName + " » : " + x.Message, x);
        }
        Say($"ZIP « {zipName} » : {taken} fichier(s) extrait(s).");
    }

    /// <summary>
    /// Variante de <see cref="AddFile"/> pour un fichier déjà extrait (même
    /// politique : réparation possible, ZIP imbriqué accepté, HAR éclaté).
    /// </summary>
    private void AddFileFromExtracted(string extracted, string name, string origin, int depth)
    {
        string ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext == ".har" || ext == ".zip")
        {
            AddFile(extracted, name, origin, depth);
            // The extracted HAR or ZIP is only a container; its content has already been imported,
            // so the intermediate copy is deleted.
            File.Delete(extracted);
            return;
        }
        FinishFile(extracted, name, origin);
    }

    private void FinishFile(string workCopy, string name, string origin)
    {
        string? note = null;
        long size = new FileInfo(workCopy).Length;

        // Correction du mojibake UTF-8-latin1 : appliquée à la copie de travail
        // (l'original est conservé).
        if (Latin1Repair.IsCandidateName(name) && size <= 600L * 1024 * 1024)
        {
            byte[] bytes = File.ReadAllBytes(workCopy);
            var a = Latin1Repair.Analyze(name, bytes);
            if (a.Confidence == RepairConfidence.High && a.Repaired != null)
            {
                File.WriteAllBytes(workCopy, a.Repaired);
                note = $"Corrigé (confiance élevée) : {a.Reason} ; {bytes.Length} → {a.Repaired.Length} octets. Original conservé.";
                Say(name + " : " + note);
                size = a.Repaired.Length;
            }
            else if (a.Confidence == RepairConfidence.Medium && a.Repaired != null)
            {
                // Medium-confidence repairs are applied only when requested; otherwise the note
                // records that a repair was possible.
                if (ApplyMediumRepairs)
                {
                    File.WriteAllBytes(workCopy, a.Repaired);
                    note = $"Corrigé (confiance moyenne, demandé) : {a.Reason} ; {bytes.Length} → {a.Repaired.Length} octets.";
                    size = a.Repaired.Length;
                }
                else
                    note = "Correction possible NON appliquée (confiance moyenne) : " + a.Reason;
                Say(name + " : " + note);
            }
        }

        Files.Add(new SourceFile(workCopy, name, origin, null, size, note));
    }

    private static readonly string[] ModelNames = { "file.binz", "model_file.binz", "model_file_wireframe.binz" };

    private void WarnDuplicates()
    {
        foreach (var n in ModelNames)
        {
            int count = Files.Count(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase));
            // Skips the warning when the duplicate warnings at the end of the messages already hold
            // one for this name, which limits repeats of the same line.
            if (count > 1 && !Enumerable.Reverse(Messages).TakeWhile(x => x.StartsWith("Plusieurs")).Any(x => x.StartsWith($"Plusieurs fichiers « {n} »")))
                Say($"Plusieurs fichiers « {n} » ({count}) ont été importés : ils proviennent peut-être de modèles différents. Importez un seul modèle à la fois.");
        }
    }
}
