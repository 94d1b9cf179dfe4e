namespace BOSS.Core.Models;

/// <summary>Un lock/verrou pose sur un enregistrement ou <c>Scope = 'Fichier'</c> pour toute une table.</summary>
public sealed class RecordLock
{
    /// <summary>Identifiant de l'instance Sage ayant pose le lock.</summary>
    public string BaseName { get; set; } = "";

    /// <summary>"Enregistrement" ou "Fichier".</summary>
    public string Scope { get; set; } = "";

    /// <summary>
    /// For a lock with Scope "Fichier", CbMarq is null and the whole table is locked.
    /// </summary>
    public string TableName { get; set; } = "";
    public int? CbMarq { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>Module proprietaire de la ligne verrouillee (colonne historique CB_Creator).</summary>
    public string Module { get; set; } = "";

    public string HostName { get; set; } = "";
    public string ProgramName { get; set; } = "";
    public string LoginName { get; set; } = "";
    public short? LockType { get; set; }
    public int Count { get; set; }
    public int CbSession { get; set; }

    /// <summary>False = session morte (lock orphelin) ou session d'un autre poste (non fiable).</summary>
    public bool IsAlive { get; set; }

    public bool Selected { get; set; }

    public string EtatLabel => IsAlive ? "Vivante" : "Orpheline";
    /// <summary>
    /// A type of 3 means exclusive. Any other value shows as shared with its number, for example
    /// "Partagé (1)".
    /// </summary>
    public string TypeLabel => LockType switch { null => "", 3 => "Exclusif", _ => $"Partagé ({LockType})" };
    /// <summary>
    /// For example "F_ARTICLE #42", or just the table name for a lock on a whole file.
    /// </summary>
    public string CibleLabel => CbMarq.HasValue ? $"{TableName} #{CbMarq}" : TableName;
}
