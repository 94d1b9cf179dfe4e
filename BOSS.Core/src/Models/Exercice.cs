/*
 * Dated period record; Label pads Index to two digits and marks archived ones.
 */
namespace BOSS.Core.Models;

public sealed record Exercice(int Index, DateTime Debut, DateTime Fin, bool Archive)
{
    public string Label => $"Exercice {Index:00} — {Debut:dd/MM/yyyy} au {Fin:dd/MM/yyyy}{(Archive ? " (archivé)" : "")}";
}
