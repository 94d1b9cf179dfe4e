/*
 * Mutable holder for one application user's details; every string defaults to empty and LastLogin
 * is nullable.
 */
namespace BOSS.Core.Models;

public sealed class SageUser
{
    public string Application { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Email { get; set; } = "";
    public string Profil { get; set; } = "";
    public DateTime? LastLogin { get; set; }
    public bool Disabled { get; set; }
    public bool IsAdministrator { get; set; }
}
