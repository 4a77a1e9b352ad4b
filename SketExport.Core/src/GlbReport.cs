namespace SketExport.Core;

/// <summary>Résultat du contrôle d'un GLB par <see cref="GlbValidator"/> : erreurs, avertissements et décomptes.</summary>
public sealed class GlbReport
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public int Meshes { get; set; }
    public int Primitives { get; set; }
    public int Images { get; set; }
    public int ImagesValid { get; set; }
    public int Materials { get; set; }
    public int Animations { get; set; }
    public int Skins { get; set; }
    public long Vertices { get; set; }
    public long Triangles { get; set; }
    /// <summary>Set only once finite positions were read; null otherwise.</summary>
    public double[]? BoundsMin { get; set; }
    public double[]? BoundsMax { get; set; }
}
