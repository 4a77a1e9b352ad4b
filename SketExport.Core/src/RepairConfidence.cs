namespace SketExport.Core;

/// <summary>Niveau de confiance d'une réparation d'encodage.</summary>
public enum RepairConfidence
{
    None = 0,
    Medium = 1,
    High = 2,
}
