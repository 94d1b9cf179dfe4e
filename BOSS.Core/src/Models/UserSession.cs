/*
 * Mutable record of one database session. EtatLabel is derived from IsAlive, giving "Vivante" when
 * true and "Orpheline" otherwise. Selected and ForceClose are plain settable flags.
 */
namespace BOSS.Core.Models;

public sealed class UserSession
{
    public string BaseName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string HostName { get; set; } = "";
    public string ProgramName { get; set; } = "";
    public string LoginName { get; set; } = "";
    public DateTime? LoginDate { get; set; }
    public string CbType { get; set; } = "";
    public int CbSession { get; set; }
    public bool IsAlive { get; set; }
    public string EtatLabel => IsAlive ? "Vivante" : "Orpheline";
    public bool Selected { get; set; }
    public bool ForceClose { get; set; }
}
