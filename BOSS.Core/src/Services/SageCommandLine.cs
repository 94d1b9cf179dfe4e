namespace BOSS.Core.Services;

/// <summary>Ligne de commande Sage prête à lancer.</summary>
public sealed record SageCommandLine(string ExePath, string Arguments)
{
    /// <summary>
    /// Only the executable path gets quoted; Arguments are appended as already built.
    /// </summary>
    public string FullLine => SageCommandBuilder.QuoteIfNeeded(ExePath) + " " + Arguments;
}
