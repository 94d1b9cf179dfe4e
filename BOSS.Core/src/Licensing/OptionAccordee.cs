namespace BOSS.Core.Licensing;

/// <summary>
/// Option de licence accordée.
/// </summary>
public record OptionAccordee(string OptionCode, string Valeur);
