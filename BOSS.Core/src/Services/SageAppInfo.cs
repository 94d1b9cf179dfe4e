using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>
/// What BOSS knows of each Sage 100 client application: its executable, the link file it opens,
/// where it records its install path, and its module type in cbSystable.
/// </summary>
public sealed record SageAppInfo(
    SageApp App,
    string Label,
    string ExeName,
    string Extension,
    bool NeedsCompanionMae,
    string RegistryModule,
    string CbType)
{
    /// <summary>The four applications, in the order of <see cref="SageApp"/>.</summary>
    public static readonly IReadOnlyList<SageAppInfo> All =
    [
        new(SageApp.Comptabilite, "Comptabilité", "Maestria.exe", ".mae", false, "Comptabilite 100", "CPTA"),
        new(SageApp.GestionCommerciale, "Gestion commerciale", "GecoMaes.exe", ".gcm", true, "Gestion Commerciale 100", "CIAL"),
        new(SageApp.Tresorerie, "Trésorerie", "Tresorerie.exe", ".mdp", true, "Tresorerie 100", "TRES"),
        new(SageApp.MoyensPaiement, "Moyens de paiement", "MoyensPaiement.exe", ".mdp", true, "Moyens de paiement 100", "TRES")
    ];

    public static SageAppInfo For(SageApp app) => All.First(a => a.App == app);

    public override string ToString() => Label;
}
