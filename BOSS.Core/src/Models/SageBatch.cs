/*
 * Mutable description of one Sage batch run: a definition key with per-key Values, the target
 * database, file root and executable, the user and a ProtectedPassword string, launch switches
 * with Silent and Quit on by default, and Spc settings where SpcPremium defaults to true.
 */
namespace BOSS.Core.Models;

public sealed class SageBatch
{
    public string Name { get; set; } = "Nouvelle tâche";
    public string DefinitionKey { get; set; } = "";
    public string Database { get; set; } = "";
    public string SageFilesRoot { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string User { get; set; } = "";
    public bool UsePassword { get; set; }
    public string ProtectedPassword { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new();
    public bool Silent { get; set; } = true;
    public bool Quit { get; set; } = true;
    public bool NoPrompt { get; set; }
    public bool AllCompanies { get; set; }
    public bool Spc { get; set; }
    public string SpcServer { get; set; } = "";
    public string SpcDatabase { get; set; } = "";
    public string SpcCompany { get; set; } = "";
    public bool SpcPremium { get; set; } = true;
    public string SpcBankPath { get; set; } = "";
    public string SpcCrmId { get; set; } = "";
}
