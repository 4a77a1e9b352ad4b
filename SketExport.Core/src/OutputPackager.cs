using System.IO.Compression;

namespace SketExport.Core;

/// <summary>
/// Finalisation des sorties, avec garantie d'intégrité.
///
/// Le ZIP est écrit en flux dans un fichier temporaire ordinaire. Après
/// écriture, le contenu est relu : chaque entrée est comparée à ce qui a été
/// écrit (taille et CRC32), puis une extraction de test est réalisée. Le
/// déplacement vers la destination finale n'intervient qu'après cette
/// vérification.
/// </summary>
public static class OutputPackager
{
    /// <summary>
    /// Writes the ZIP beside the destination, checks every entry by size and CRC32 and by a test
    /// extraction, and only then moves it over the final path; any failure deletes the temporary
    /// file and rethrows.
    /// </summary>
    public static void CreateVerifiedZip(string sourceDir, string finalZip, Action<string>? log = null)
    {
        string finalPath = Path.GetFullPath(finalZip);
        // The temporary name sits in the same folder as the destination, so the final move stays
        // on one volume; the random suffix keeps concurrent exports apart.
        string? temp = finalPath + $".tmp-{Guid.NewGuid():N}";
        string? verifyDir = null;
        // Ordinal keys: entry names are compared exactly as written, so two names differing only
        // in case count as distinct entries.
        var written = new Dictionary<string, (uint crc, long size)>(StringComparer.Ordinal);
        try
        {
            // 1) Écriture, en flux, fichier ordinaire ; calcul du CRC à l'écriture.
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite,
                                           FileShare.None, 64 * 1024))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Sorting gives a stable entry order from one run to the next, independent of
                // enumeration order.
                foreach (string f in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories)
                                              .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    // ZIP entry names use forward slashes whatever the host separator is.
                    string rel = Path.GetRelativePath(sourceDir, f).Replace('\\', '/');
                    var entry = zip.CreateEntry(rel, CompressionLevel.Optimal);
                    uint crc = 0;
                    long size = 0;
                    using (var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                    using (Stream dst = entry.Open())
                    {
                        var buf = new byte[80 * 1024];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // The CRC is computed on the source bytes as they are read, so the
                            // later check compares the archive against the data actually written,
                            // not against a second read of the source.
                            crc = Crc32.Update(crc, buf.AsSpan(0, n));
                            size += n;
                            dst.Write(buf, 0, n);
                        }
                    }
                    written[rel] = (crc, size);
                }
            }

            // 2) Relecture : chaque entrée doit correspondre à ce qui a été écrit.
            verifyDir = Path.Combine(Path.GetTempPath(), "sketexport-verif-" + Guid.NewGuid().ToString("N"));
            using (var read = ZipFile.OpenRead(temp))
            {
                // A count mismatch is caught before any entry is decompressed.
                if (read.Entries.Count != written.Count)
                    throw new InvalidDataException(
                        $"Archive incohérente : {read.Entries.Count} entrée(s) lue(s) pour {written.Count} écrite(s).");

                foreach (ZipArchiveEntry e in read.Entries)
                {
                    if (!written.TryGetValue(e.FullName, out var exp))
                        throw new InvalidDataException("Entrée inattendue dans l'archive : " + e.FullName);
                    if (e.Length != exp.size)
                        throw new InvalidDataException(
                            $"Taille incorrecte pour {e.FullName} ({e.Length} au lieu de {exp.size}).");

                    // Lecture complète = contrôle du CRC déclaré.
                    uint crc;
                    // Reading the entry to the end makes the library check its stored CRC as well;
                    // the computed value is then compared to the one taken at write time.
                    using (Stream s = e.Open()) { crc = Crc32.OfStream(s); }
                    if (crc != exp.crc)
                        throw new InvalidDataException(
                            $"CRC incorrect pour {e.FullName} (lu {crc:X8}, attendu {exp.crc:X8}).");

                    // Extraction de test.
                    string outPath = Path.Combine(verifyDir, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                    // The entry is opened a second time because the stream used for the CRC has
                    // already been consumed.
                    using (Stream s = e.Open())
                    using (var o = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        s.CopyTo(o);
                    // The extracted file is checked on disk, so a copy that fails while writing is
                    // caught, not only a faulty decompression.
                    if (new FileInfo(outPath).Length != exp.size || Crc32.OfFile(outPath) != exp.crc)
                        throw new InvalidDataException("Test d'extraction échoué pour " + e.FullName + ".");
                }
            }

            log?.Invoke($"Archive vérifiée : {written.Count} entrée(s), CRC et extraction de test contrôlés.");

            // 3) Promotion vers la destination finale.
            File.Move(temp, finalPath, overwrite: true);
        }
        catch
        {
            // Only the temporary ZIP is removed; an existing file at the destination stays
            // untouched on failure.
            TryDelete(temp);
            throw;
        }
        finally
        {
            // Cleanup runs on success and failure; a leftover verification folder that cannot be
            // deleted does not hide the original outcome.
            if (verifyDir != null)
            {
                try { Directory.Delete(verifyDir, recursive: true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Publie un dossier d'export dans sa destination finale en ne l'exposant
    /// qu'une fois COMPLET. Le dossier est construit dans le même répertoire,
    /// sous un nom temporaire commençant par un point, puis renommé en une seule
    /// opération : sur le même volume, la destination apparaît d'un coup.
    ///
    /// Le nom temporaire contient un identifiant aléatoire : deux exports
    /// simultanés n'entrent pas en collision.
    ///
    /// Si la cible existe déjà, la publication s'établit sous un nom incrémenté
    /// (« nom (2) », « nom (3) »…) : un résultat existant n'est jamais écrasé.
    /// Retourne le chemin réel.
    /// </summary>
    public static string PublishDirectory(string srcDir, string finalDir)
    {
        // Trailing separators are removed so GetFileName and GetDirectoryName work on the folder
        // name itself and not on an empty last segment.
        string full = Path.GetFullPath(finalDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string parent = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(parent);

        // Nom temporaire (identifiant court) : sans collision entre exports.
        string staging = Path.Combine(parent, "." + Path.GetFileName(full)
                                              + ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The whole tree is copied into the staging folder before any name is looked for, so
            // nothing partial is ever visible under the final name.
            CopyDirectory(srcDir, staging);

            // Publication sous un nom libre : on n'écrase jamais un résultat
            // existant, et on ne rend rien d'incomplet visible.
            string target = full;
            // Example: if "out" and "out (2)" exist, the result is published as "out (3)".
            for (int i = 2; Directory.Exists(target) || File.Exists(target); i++)
                target = full + $" ({i})";

            Directory.Move(staging, target);   // renommage atomique (même volume)
            return target;
        }
        catch
        {
            // Removes the half-built staging folder; cleanup errors are swallowed so the original
            // exception is rethrown.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Copie récursive d'un dossier (profondeur quelconque, structure conservée)
    /// vers un dossier inexistant. Utilisée pour la publication atomique de
    /// l'export final, qui construit l'intégralité de l'arborescence dans un
    /// dossier temporaire avant de le rendre visible.
    /// </summary>
    public static void CopyDirectory(string src, string dst)
    {
        // Directories are created first, so empty subfolders are kept and every file's parent
        // exists before it is copied.
        Directory.CreateDirectory(dst);
        foreach (string d in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
        foreach (string f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(dst, Path.GetRelativePath(src, f)), overwrite: false);
    }

    private static void TryDelete(string? path)
    {
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
