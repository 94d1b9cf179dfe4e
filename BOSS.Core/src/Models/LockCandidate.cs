namespace BOSS.Core.Models;

/// <summary>Un enregistrement à verrouiller/déverrouiller proposé à l'utilisateur (<c>Marq</c> + libellé).</summary>
public sealed class LockCandidate
{
    public int Marq { get; set; }
    public string Label { get; set; } = "";

    /// <summary>
    /// État verrou : <c>true</c> = verrouillé, <c>false</c> = libre, <c>null</c> = état inconnu.
    /// </summary>
    public bool? Locked { get; set; }

    /// <summary>
    /// A null Locked shows "—" so an unread state is not taken for a free record.
    /// </summary>
    public string EtatLabel => Locked switch { true => "🔒 Verrouillé", false => "Libre", _ => "—" };
}
