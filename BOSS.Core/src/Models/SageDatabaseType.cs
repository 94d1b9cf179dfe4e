namespace BOSS.Core.Models;

public enum SageDatabaseType
{
    /// <summary>
    /// Being zero, this is also the value of an uninitialised field.
    /// </summary>
    Inconnu = 0,            // couldn't (or didn't) determine
    /// <summary>
    /// Later members are numbered implicitly, so inserting one shifts every stored value after it.
    /// </summary>
    Sage100,
    ArchiveSage100,         // F_COMPTA_AXX — accounting archive
    Paie,
    ArchivePaie,            // F_SALARIEX — payroll archive
    BiReporting,
    GestionProduction,
    Sage1000,
    Autre
}
