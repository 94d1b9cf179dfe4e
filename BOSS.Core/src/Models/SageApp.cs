namespace BOSS.Core.Models;

/// <summary>Application cliente Sage 100.</summary>
public enum SageApp
{
    /// <summary>
    /// The explicit values keep stored numbers stable when members are reordered.
    /// </summary>
    Comptabilite = 0,
    GestionCommerciale = 1,
    Tresorerie = 2,
    MoyensPaiement = 3
}
