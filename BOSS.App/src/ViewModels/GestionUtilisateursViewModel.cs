using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels;

/// <summary>
/// Utilisateurs des applications Sage de la base, en lecture seule, filtrés par application ; et
/// réinitialisation du mot de passe de &lt;Administrateur&gt;.
/// </summary>
public sealed partial class GestionUtilisateursViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;
    private readonly SageDatabase _db;

    public override string HelpKey => "gestionutilisateurs";

    public ObservableCollection<AppFilter> Filters { get; } = new();
    public ObservableCollection<SageUser> Users { get; } = new();
    public ICollectionView UsersView { get; }

    public GestionUtilisateursViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Gestion des utilisateurs Sage";
        Subtitle = $"Base {db.Name} • utilisateurs par application (lecture seule)";
        UsersView = CollectionViewSource.GetDefaultView(Users);
        UsersView.Filter = o => o is SageUser u && Filters.Any(f => f.Name == u.Application && f.Include);
        foreach (var (module, name) in UserAdminService.Applications)
        {
            var filter = new AppFilter { Module = module, Name = name };
            filter.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppFilter.Include)) UsersView.Refresh(); };
            Filters.Add(filter);
        }
    }

    public override async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var users = await Session.UserAdmin.ListUsersAsync(_db);
            var available = await Session.UserAdmin.AvailableModulesAsync(_db);
            Users.Clear();
            foreach (var u in users) Users.Add(u);
            foreach (var f in Filters)
            {
                f.Available = available.Contains(f.Module);
                f.Include = f.Available;
                f.Total = users.Count(u => u.Application == f.Name);
                f.Active = users.Count(u => u.Application == f.Name && !u.Disabled);
            }
            UsersView.Refresh();
        }
        catch (Exception ex) { Dialogs.Warn("Lecture des utilisateurs impossible : " + ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ResetAdministrator()
    {
        if (!Dialogs.Confirm($"Remettre à vide le mot de passe de l'utilisateur {UserAdminService.AdministratorUser} " +
                             "dans tous les modules Sage de la base ?", "Réinitialiser")) return;
        IsBusy = true;
        try
        {
            int n = await Session.UserAdmin.ResetAdministratorPasswordAsync(_db);
            Dialogs.Info(n == 0
                ? $"Aucun utilisateur {UserAdminService.AdministratorUser} trouvé."
                : $"Mot de passe de {UserAdminService.AdministratorUser} réinitialisé (vide) dans {n} module(s).", "Terminé");
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
    }
}
