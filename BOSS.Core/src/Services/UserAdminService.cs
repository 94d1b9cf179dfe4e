using System.Data;
using BOSS.Core.Data;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>
/// Utilisateurs des applications Sage 100 d'une base, lus dans les tables de protection de chaque
/// module (F_PROTECTIONCIAL, F_PROTECTIONCPTA…), et réinitialisation du mot de passe de
/// l'utilisateur &lt;Administrateur&gt;.
/// </summary>
public sealed class UserAdminService
{
    public const string AdministratorUser = "<Administrateur>";

    /// <summary>Modules (suffixe de la table de protection) et libellé de l'application.</summary>
    public static readonly IReadOnlyList<(string Module, string Name)> Applications =
    [
        ("CIAL", "Gestion commerciale"),
        ("CPTA", "Comptabilité"),
        ("TRES", "Trésorerie"),
        ("IMMO", "Immobilisations")
    ];

    private readonly SqlExecutor _sql;

    public UserAdminService(SqlExecutor sql) => _sql = sql;

    private static string Table(SageDatabase db, string module) =>
        $"[{db.Schema.Replace("]", "]]")}].F_PROTECTION{module}";

    /// <summary>Modules dont la table de protection existe dans la base.</summary>
    public async Task<IReadOnlyList<string>> AvailableModulesAsync(SageDatabase db, CancellationToken ct = default)
    {
        var list = new List<string>();
        foreach (var (module, _) in Applications)
            if (await db.TableExistsAsync("F_PROTECTION" + module, ct).ConfigureAwait(false)) list.Add(module);
        return list;
    }

    /// <summary>Utilisateurs de chaque module présent ; <see cref="SageUser.Application"/> porte le libellé de l'application.</summary>
    public async Task<List<SageUser>> ListUsersAsync(SageDatabase db, CancellationToken ct = default)
    {
        var users = new List<SageUser>();
        var available = await AvailableModulesAsync(db, ct).ConfigureAwait(false);
        foreach (var (module, name) in Applications.Where(a => available.Contains(a.Module)))
        {
            var dt = await _sql.QueryAsync(db.Name, $"SELECT * FROM {Table(db, module)} ORDER BY PROT_User", null, ct).ConfigureAwait(false);
            foreach (DataRow r in dt.Rows)
                users.Add(ToUser(name, r));
        }
        return users;
    }

    /// <summary>
    /// Une colonne absente de la version de Sage donne la valeur par défaut. PROT_Right : 0
    /// administrateur, 1 utilisateur, au-delà invité ; PROT_PwdStatus à 1 : compte désactivé.
    /// </summary>
    private static SageUser ToUser(string application, DataRow r)
    {
        object? Col(string name) => r.Table.Columns.Contains(name) && r[name] != DBNull.Value ? r[name] : null;
        int right = Convert.ToInt32(Col("PROT_Right") ?? 1);
        bool admin = right == 0 || Convert.ToInt32(Col("PROT_Administrator") ?? 0) == 1;
        return new SageUser
        {
            Application = application,
            UserName = Col("PROT_User")?.ToString()?.Trim() ?? "",
            Description = Col("PROT_Description")?.ToString()?.Trim() ?? "",
            Email = Col("PROT_EMail")?.ToString()?.Trim() ?? "",
            LastLogin = Col("PROT_LastLoginDate") is DateTime d && d.Year > 1900 ? d : null,
            Disabled = Convert.ToInt32(Col("PROT_PwdStatus") ?? 0) == 1,
            IsAdministrator = admin,
            Profil = admin ? "Administrateur" : right == 1 ? "Utilisateur" : "Invité"
        };
    }

    /// <summary>
    /// Remet à vide (valeur connue : aucun mot de passe) le mot de passe de &lt;Administrateur&gt;
    /// dans chaque module de la base ; rend le nombre de modules modifiés.
    /// </summary>
    public async Task<int> ResetAdministratorPasswordAsync(SageDatabase db, CancellationToken ct = default)
    {
        int n = 0;
        foreach (var module in await AvailableModulesAsync(db, ct).ConfigureAwait(false))
            if (await _sql.ExecuteAsync(db.Name, $"UPDATE {Table(db, module)} SET PROT_Pwd = '' WHERE PROT_User = @u",
                    [SqlExecutor.P("@u", AdministratorUser)], ct).ConfigureAwait(false) > 0)
                n++;
        return n;
    }
}
