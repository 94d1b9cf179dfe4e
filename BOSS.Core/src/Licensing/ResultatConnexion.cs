namespace BOSS.Core.Licensing;

/// <summary>
/// Résultat d'une connexion : droits confirmés à l'instant + expiration +
/// (pour les comptes nominatifs) l'id de la session enregistrée.
/// </summary>
public record ResultatConnexion(
    DateTime ExpirationUtc,
    List<OptionAccordee> Options,
    string? SessionCompteId = null)
{
    /// <summary>
    /// OptionCode must match exactly (ordinal, case-sensitive). An empty Options list grants
    /// nothing.
    /// </summary>
    public bool APermission(string optionCode)
        => Options.Any(o => o.OptionCode == optionCode);
}
