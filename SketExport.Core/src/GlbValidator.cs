using System.Buffers.Binary;
using System.Text.Json;

namespace SketExport.Core;

/// <summary>
/// Contrôle structurel strict d'un fichier GLB 2.0 (en-tête, chunks, JSON, accesseurs
/// dans les bornes, indices valides, primitives complètes). Couvre la validation
/// structurelle de Khronos glTF Validator sans dépendance Node.
/// </summary>
public static class GlbValidator
{
    public static GlbReport ValidateFile(string path)
    {
        var report = new GlbReport();
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (IOException ex)
        {
            report.Errors.Add("Lecture impossible : " + ex.Message);
            return report;
        }
        return Validate(data);
    }

    public static GlbReport Validate(byte[] d)
    {
        // Bails out under 20 bytes: 12 for the header plus 8 for the first chunk header, so the
        // read of offset 16 further down stays in range.
        var report = new GlbReport();
        // --- En-tête (12 octets) ---
        if (d.Length < 20)
        {
            report.Errors.Add("Fichier trop court pour un GLB (< 20 octets).");
            return report;
        }
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(0, 4));
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4, 4));
        uint declared = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8, 4));
        // The magic is compared as a little-endian uint, so the four ASCII bytes "glTF" read as
        // 0x46546C67.
        if (magic != 0x46546C67)
        {
            report.Errors.Add("En-tête invalide : la signature « glTF » est absente.");
            return report;
        }
        if (version != 2)
            report.Errors.Add($"Version GLB {version} non prise en charge (attendu : 2).");
        // The cast to int turns a declared length above int.MaxValue negative, so it can never
        // match and is always reported.
        if ((int)declared != d.Length)
            report.Errors.Add($"Longueur déclarée dans l'en-tête ({declared}) différente de la taille du fichier ({d.Length}).");

        // --- Chunks ---
        int pos = 12;
        int jsonOff = -1, jsonLen = 0;
        int binOff = -1, binLen = 0;
        int chunkIndex = 0;
        // Walks every chunk header that fits; only the first JSON chunk and the first BIN chunk
        // are kept, and later duplicates are skipped without a message.
        while (pos + 8 <= d.Length)
        {
            uint chunkLen = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(pos, 4));
            uint chunkType = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(pos + 4, 4));
            long dataStart = pos + 8;
            // The sum is done in long so that a chunk length near uint.MaxValue cannot wrap round
            // and pass the bounds check.
            long dataEnd = dataStart + chunkLen;
            if (dataEnd > d.Length)
            {
                report.Errors.Add($"Chunk {chunkIndex} déborde du fichier (fin {dataEnd} > {d.Length}).");
                return report;
            }
            if (chunkLen % 4 != 0) report.Warnings.Add($"Chunk {chunkIndex} : longueur {chunkLen} non alignée sur 4 octets.");
            if (chunkType == 0x4E4F534A && jsonOff < 0) { jsonOff = (int)dataStart; jsonLen = (int)chunkLen; }
            else if (chunkType == 0x004E4942 && binOff < 0) { binOff = (int)dataStart; binLen = (int)chunkLen; }
            pos = (int)dataEnd;
            chunkIndex++;
        }
        if (pos != d.Length)
            report.Warnings.Add($"{d.Length - pos} octet(s) en trop après le dernier chunk.");
        if (jsonOff < 0)
        {
            report.Errors.Add("Chunk JSON absent.");
            return report;
        }
        // The type word of the first chunk sits at byte 16 (12 header bytes plus 4 length bytes).
        if (chunkIndex > 0 && BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(16, 4)) != 0x4E4F534A)
            report.Errors.Add("Le premier chunk n'est pas le JSON.");

        JsonDocument doc;
        try
        {
            // Only a JsonException is caught here; any other exception from the parse reaches the
            // caller.
            doc = JsonDocument.Parse(d.AsMemory(jsonOff, jsonLen));
        }
        catch (JsonException ex)
        {
            report.Errors.Add($"JSON glTF invalide : {ex.Message}");
            return report;
        }
        using (doc)
        {
            var root = doc.RootElement;
            var buffers = Arr(root, "buffers");
            var views = Arr(root, "bufferViews");
            var accessors = Arr(root, "accessors");

            // buffers[i].byteLength ≤ taille du chunk BIN
            for (int i = 0; i < buffers.Count; i++)
            {
                long bl = Long(buffers[i], "byteLength");
                // A buffer with a uri is external and has no bytes in the BIN chunk, so only
                // buffers without a uri are measured against it.
                if (buffers[i].TryGetProperty("uri", out _)) continue;
                if (binOff < 0)
                    report.Errors.Add($"buffer {i} sans uri mais chunk BIN absent.");
                else if (bl > binLen)
                    report.Errors.Add($"buffer {i} : byteLength {bl} > taille du chunk BIN ({binLen}).");
            }
            // bufferViews dans les bornes
            for (int i = 0; i < views.Count; i++)
            {
                // Missing or non-numeric fields read as 0 through Long, so a view with no buffer
                // property points at buffer 0.
                long off = Long(views[i], "byteOffset"), len = Long(views[i], "byteLength");
                int bi = (int)Long(views[i], "buffer");
                if (bi < 0 || bi >= buffers.Count) { report.Errors.Add($"bufferView {i} : buffer {bi} inexistant."); continue; }
                long bufLen = Long(buffers[bi], "byteLength");
                if (off < 0 || len < 0 || off + len > bufLen)
                    report.Errors.Add($"bufferView {i} : plage [{off}, {off + len}) hors du buffer ({bufLen} octets).");
            }
            // accessors dans les bornes
            for (int i = 0; i < accessors.Count; i++)
                CheckAccessorRange(report, accessors[i], i, views);

            // maillages/triangles : POSITION + indices + octets bruts du BIN
            var meshes = Arr(root, "meshes");
            report.Meshes = meshes.Count;
            var mn = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var mx = new double[] { double.MinValue, double.MinValue, double.MinValue };
            bool any = false;
            for (int m = 0; m < meshes.Count; m++)
            {
                foreach (var prim in Arr(meshes[m], "primitives"))
                {
                    report.Primitives++;
                    if (!prim.TryGetProperty("attributes", out var attrs) || !attrs.TryGetProperty("POSITION", out var posIdx))
                    { report.Errors.Add($"mesh {m} : primitive sans attribut POSITION."); continue; }
                    // GetInt32 throws if POSITION is not an integer; nothing in this method
                    // catches it.
                    int pi = posIdx.GetInt32();
                    if (pi < 0 || pi >= accessors.Count) { report.Errors.Add($"mesh {m} : accessor POSITION {pi} inexistant."); continue; }
                    long vcount = Long(accessors[pi], "count");
                    report.Vertices += vcount;
                    // Tous les attributs du même primitive doivent avoir le même nombre
                    // d'éléments que POSITION, sinon le moteur lit hors plage.
                    foreach (var attr in attrs.EnumerateObject())
                    {
                        var aidx = attr.Value.GetInt32();
                        if (aidx < 0 || aidx >= accessors.Count)
                        { report.Errors.Add($"mesh {m} : accessor {attr.Name} ({aidx}) inexistant."); continue; }
                        long c = Long(accessors[aidx], "count");
                        if (c != vcount)
                            report.Errors.Add($"mesh {m} : attribut {attr.Name} a {c} éléments, POSITION en a {vcount}.");
                    }
                    // Valeurs réelles des positions : bornage, NaN/infini, cohérence min/max.
                    CheckPositions(report, d, binOff, binLen, views, accessors, pi, mn, mx, ref any, m);
                    // Mode defaults to 4 (triangles). Without indices, the vertex count stands in
                    // for the index count.
                    int mode = prim.TryGetProperty("mode", out var mo) ? mo.GetInt32() : 4;
                    long idxCount = vcount;
                    if (prim.TryGetProperty("indices", out var ii))
                    {
                        int ix = ii.GetInt32();
                        if (ix < 0 || ix >= accessors.Count) { report.Errors.Add($"mesh {m} : accessor d'indices {ix} inexistant."); continue; }
                        idxCount = Long(accessors[ix], "count");
                        CheckIndices(report, d, binOff, binLen, views, accessors, ix, vcount, m);
                    }
                    // Example: 10 indices give 3 triangles in mode 4 and 8 in strip or fan mode (5
                    // or 6). Points and lines count as 0.
                    report.Triangles += mode switch
                    {
                        4 => idxCount / 3,
                        5 or 6 => Math.Max(0, idxCount - 2),
                        _ => 0
                    };
                    if (mode == 4 && idxCount % 3 != 0)
                        report.Errors.Add($"mesh {m} : nombre d'indices ({idxCount}) non multiple de 3.");
                    // Only the upper bound is checked here; a negative material index is not
                    // reported.
                    if (prim.TryGetProperty("material", out var mat) && mat.GetInt32() >= Arr(root, "materials").Count)
                        report.Errors.Add($"mesh {m} : matériau {mat.GetInt32()} inexistant.");
                }
            }
            if (any) { report.BoundsMin = mn; report.BoundsMax = mx; }
            // A file with meshes but no triangles (points or lines only) is an error, as is a file
            // with no meshes.
            if (report.Meshes == 0) report.Errors.Add("Aucun maillage dans le fichier.");
            if (report.Triangles == 0 && report.Meshes > 0) report.Errors.Add("Aucun triangle dans le fichier.");

            // matériaux / textures / séquences / skins
            var images = Arr(root, "images");
            var textures = Arr(root, "textures");
            var materials = Arr(root, "materials");
            report.Images = images.Count;
            report.Materials = materials.Count;
            report.Animations = Arr(root, "animations").Count;
            report.Skins = Arr(root, "skins").Count;
            for (int i = 0; i < images.Count; i++)
            {
                var img = images[i];
                string name = img.TryGetProperty("name", out var nm) ? nm.GetString() ?? $"#{i}" : $"#{i}";
                if (img.TryGetProperty("bufferView", out var bvx))
                {
                    int bvi = bvx.GetInt32();
                    if (bvi < 0 || bvi >= views.Count) { report.Errors.Add($"image {name} : bufferView {bvi} inexistant."); continue; }
                    long off = Long(views[bvi], "byteOffset"), len = Long(views[bvi], "byteLength");
                    // At least 8 bytes are required before the signature is looked at, and at most
                    // the first 16 are passed on.
                    if (binOff < 0 || off < 0 || off + len > binLen || len < 8)
                        report.Errors.Add($"image {name} : données hors plage ou trop courtes.");
                    else
                    {
                        string sig = Latin1Repair.KnownSignature(d.AsSpan((int)(binOff + off), (int)Math.Min(len, 16)));
                        if (sig == "png" || sig == "jpeg" || sig == "webp") report.ImagesValid++;
                        else report.Errors.Add($"image {name} : signature PNG/JPEG/WebP absente (données illisibles par un lecteur glTF).");
                    }
                }
                else if (img.TryGetProperty("uri", out _)) report.ImagesValid++;
                else report.Errors.Add($"image {name} : ni bufferView ni uri.");
            }
            // Les références de textures doivent pointer vers une image et un
            // sampler existants.
            var samplers = Arr(root, "samplers");
            for (int t = 0; t < textures.Count; t++)
            {
                var tx = textures[t];
                if (tx.TryGetProperty("source", out var src) && (src.GetInt32() < 0 || src.GetInt32() >= images.Count))
                    report.Errors.Add($"texture {t} : image source {src.GetInt32()} inexistante.");
                if (tx.TryGetProperty("sampler", out var smp) && (smp.GetInt32() < 0 || smp.GetInt32() >= samplers.Count))
                    report.Errors.Add($"texture {t} : sampler {smp.GetInt32()} inexistant.");
            }
            for (int i = 0; i < samplers.Count; i++)
            {
                var s = samplers[i];
                // These are the WebGL enum values: 9728/9729 are NEAREST/LINEAR; 33071, 33648 and
                // 10497 are CLAMP_TO_EDGE, MIRRORED_REPEAT and REPEAT.
                if (s.TryGetProperty("magFilter", out var mg) && mg.GetInt32() is not (9728 or 9729))
                    report.Errors.Add($"sampler {i} : magFilter {mg.GetInt32()} hors 9728/9729.");
                if (s.TryGetProperty("wrapS", out var ws) && ws.GetInt32() is not (33071 or 33648 or 10497))
                    report.Errors.Add($"sampler {i} : wrapS {ws.GetInt32()} hors 33071/33648/10497.");
                if (s.TryGetProperty("wrapT", out var wt) && wt.GetInt32() is not (33071 or 33648 or 10497))
                    report.Errors.Add($"sampler {i} : wrapT {wt.GetInt32()} hors 33071/33648/10497.");
            }
            for (int m = 0; m < materials.Count; m++)
                CheckMaterialTextures(report, materials[m], m, textures.Count);
            if (materials.Count > 0 && images.Count == 0)
                report.Warnings.Add("Des matériaux existent mais aucune texture n'est intégrée au fichier.");
        }
        return report;
    }

    /// <summary>
    /// Chaque référence de texture d'un matériau doit pointer vers une texture
    /// existante, sinon Blender et three.js rejettent ou ignorent le matériau.
    /// </summary>
    private static void CheckMaterialTextures(GlbReport r, JsonElement m, int i, int texCount)
    {
        // A texture info without an index is skipped, since only present indices can be out of
        // range.
        void Chk(JsonElement parent, string prop, string label)
        {
            if (parent.TryGetProperty(prop, out var info) && info.TryGetProperty("index", out var idx)
                && (idx.GetInt32() < 0 || idx.GetInt32() >= texCount))
                r.Errors.Add($"matériau {i} : {label} référence la texture {idx.GetInt32()} inexistante.");
        }
        if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
        {
            Chk(pbr, "baseColorTexture", "couleur de base");
            Chk(pbr, "metallicRoughnessTexture", "métal/rugosité");
        }
        Chk(m, "normalTexture", "normales");
        Chk(m, "occlusionTexture", "occlusion");
        Chk(m, "emissiveTexture", "émission");
    }

    private static List<JsonElement> Arr(JsonElement e, string name)
        => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().ToList()
            : new List<JsonElement>();

    private static long Long(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Maps the glTF componentType to its size in bytes (byte, short, uint/float); 0 marks an
    /// unknown type, and callers treat that as a rejection.
    /// </summary>
    private static int CompSize(int ct) => ct switch { 5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4, _ => 0 };
    private static int NumComp(string t) => t switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16, _ => 0 };

    private static void CheckAccessorRange(GlbReport r, JsonElement a, int i, List<JsonElement> views)
    {
        // An accessor without a bufferView has no bytes to bound and is left unchecked here.
        if (!a.TryGetProperty("bufferView", out var bv)) return;
        int vi = bv.GetInt32();
        if (vi < 0 || vi >= views.Count) { r.Errors.Add($"accessor {i} : bufferView {vi} inexistant."); return; }
        int comp = CompSize((int)Long(a, "componentType"));
        int ncomp = NumComp(a.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "");
        if (comp == 0 || ncomp == 0) { r.Errors.Add($"accessor {i} : type ou composante inconnu."); return; }
        long count = Long(a, "count");
        long off = Long(a, "byteOffset");
        long stride = Long(views[vi], "byteStride");
        if (stride == 0) stride = (long)comp * ncomp;
        if (off < 0 || stride < 0) { r.Errors.Add($"accessor {i} : byteOffset {off} ou byteStride {stride} négatif."); return; }
        // The last element needs only its own size, not a full stride. Example: 4 VEC3 floats with
        // stride 16 need off + 3*16 + 12 = off + 60 bytes.
        long need = count == 0 ? 0 : off + (count - 1) * stride + (long)comp * ncomp;
        long have = Long(views[vi], "byteLength");
        if (need > have)
            r.Errors.Add($"accessor {i} : lit {need} octets dans un bufferView de {have} octets (débordement).");
    }

    /// <summary>
    /// Lit les éléments d'un accessor dans le chunk BIN (entrelacé aware).
    /// Retourne start, stride, taille et nombre de composantes ; faux si
    /// l'accessor est inutilisable ou si la plage dépasse le chunk BIN.
    /// </summary>
    private static bool TryGetAccessor(JsonElement a, List<JsonElement> views, int binOff, int binLen,
        out long start, out long stride, out int cs, out int nc, out long count)
    {
        // Outputs are zeroed first so every early return leaves them set; count is read before any
        // exit.
        start = stride = 0; cs = nc = 0;
        count = Long(a, "count");
        if (!a.TryGetProperty("bufferView", out var bv)) return false; // pas de données (sparse/absent)
        int vi = bv.GetInt32();
        if (vi < 0 || vi >= views.Count || binOff < 0) return false;
        cs = CompSize((int)Long(a, "componentType"));
        nc = NumComp(a.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "");
        if (cs == 0 || nc == 0) return false;
        stride = Long(views[vi], "byteStride");
        if (stride == 0) stride = (long)cs * nc;
        // A negative offset or stride would read before the BIN chunk.
        if (stride < 0 || Long(views[vi], "byteOffset") < 0 || Long(a, "byteOffset") < 0) return false;
        start = binOff + Long(views[vi], "byteOffset") + Long(a, "byteOffset");
        // The bound is against the BIN chunk as a whole, not the view, so each read in the callers
        // stays inside the array.
        long need = count == 0 ? start : start + (count - 1) * stride + (long)cs * nc;
        return need <= binOff + binLen;
    }

    /// <summary>
    /// Parcourt les positions réelles : composante non finie (NaN/∞) = erreur,
    /// sinon mise à jour du bornage global affiché dans le rapport.
    /// </summary>
    private static void CheckPositions(GlbReport r, byte[] d, int binOff, int binLen, List<JsonElement> views,
        List<JsonElement> accessors, int ai, double[] mn, double[] mx, ref bool any, int meshIdx)
    {
        var a = accessors[ai];
        // Only VEC3 float positions are read; each component is then 4 bytes at off + 4*k.
        if (Long(a, "componentType") != 5126 || !a.TryGetProperty("type", out var tp) || tp.GetString() != "VEC3")
        {
            r.Errors.Add($"mesh {meshIdx} : POSITION doit être VEC3 float.");
            return;
        }
        if (!TryGetAccessor(a, views, binOff, binLen, out long start, out long stride, out int cs, out int nc, out long count))
            return; // plage invalide déjà signalée par CheckAccessorRange
        int nonFinite = 0;
        for (long i = 0; i < count; i++)
        {
            int off = (int)(start + i * stride);
            for (int k = 0; k < 3; k++)
            {
                float v = BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(off + 4 * k, 4));
                // Non-finite values are left out of the bounds, and any is set only by finite
                // values, so the bounds never hold NaN.
                if (float.IsNaN(v) || float.IsInfinity(v)) { nonFinite++; continue; }
                if (v < mn[k]) mn[k] = v;
                if (v > mx[k]) mx[k] = v;
                any = true;
            }
        }
        if (nonFinite > 0)
            r.Errors.Add($"mesh {meshIdx} : {nonFinite} coordonnée(s) non finie(s) (NaN/infini) dans POSITION.");
        // min/max déclarés vs coordonnées réelles.
        if (a.TryGetProperty("min", out var dmin) && a.TryGetProperty("max", out var dmax)
            && dmin.GetArrayLength() == 3 && dmax.GetArrayLength() == 3 && nonFinite == 0 && count > 0)
        {
            var rmin = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var rmax = new double[] { double.MinValue, double.MinValue, double.MinValue };
            for (long i = 0; i < count; i++)
            {
                int off = (int)(start + i * stride);
                for (int k = 0; k < 3; k++)
                {
                    float v = BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(off + 4 * k, 4));
                    if (v < rmin[k]) rmin[k] = v;
                    if (v > rmax[k]) rmax[k] = v;
                }
            }
            for (int k = 0; k < 3; k++)
            {
                double dl = dmin[k].GetDouble(), dh = dmax[k].GetDouble();
                // The tolerance is relative to the larger magnitude, with a floor of 1e-4
                // absolute. Example: 5000 allows 0.5.
                double tol = 1e-4 * Math.Max(1, Math.Max(Math.Abs(dl), Math.Abs(dh)));
                if (Math.Abs(dl - rmin[k]) > tol || Math.Abs(dh - rmax[k]) > tol)
                {
                    r.Warnings.Add($"mesh {meshIdx} : min/max déclarés de POSITION différents des coordonnées réelles (axe {k}).");
                    // Only the first axis that differs is reported.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Lit le maximum d'indice réellement présent dans le chunk BIN et le
    /// compare au nombre de sommets (indice ≥ count = sommet inexistant).
    /// </summary>
    private static void CheckIndices(GlbReport r, byte[] d, int binOff, int binLen, List<JsonElement> views,
        List<JsonElement> accessors, int ai, long vertexCount, int meshIdx)
    {
        var a = accessors[ai];
        long ct = Long(a, "componentType");
        // Only unsigned byte, short and int index types are accepted; float or signed types are
        // rejected before any read.
        if (ct is not (5121 or 5123 or 5125))
        {
            r.Errors.Add($"mesh {meshIdx} : type d'indices {ct} invalide.");
            return;
        }
        if (!TryGetAccessor(a, views, binOff, binLen, out long start, out long stride, out int cs, out int nc, out long count))
            return;
        // Starts at -1 so that an empty index accessor can never exceed the vertex count.
        long max = -1;
        for (long i = 0; i < count; i++)
        {
            int off = (int)(start + i * stride);
            long v = cs switch
            {
                1 => d[off],
                2 => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(off, 2)),
                _ => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(off, 4))
            };
            if (v > max) max = v;
        }
        if (max >= vertexCount)
            r.Errors.Add($"mesh {meshIdx} : indice maximal {max} >= nombre de sommets ({vertexCount}).");
    }
}
