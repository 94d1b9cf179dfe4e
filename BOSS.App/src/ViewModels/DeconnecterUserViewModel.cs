/*
 * Lists the Sage user sessions of the current database, or of every database on the server when
 * AllBases is set, and lets the user disconnect them. Refresh empties Sessions and refills it by
 * asking the session service for each target base. Both disconnect commands call the service once
 * per target base, then reload the list so it matches the server. Each load and disconnect sets
 * IsBusy while it runs, and changing AllBases triggers a reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BOSS.App.ViewModels;

/// <summary>
/// ViewModel du module « Déconnecter utilisateur(s) ».
/// </summary>
public partial class DeconnecterUserViewModel : ViewModelBase
{
    private readonly SageDatabase _base;
    /// <summary>
    /// This is read from AppSession.Current on every access, so each call uses whatever session is
    /// current at that moment.
    /// </summary>
    private static AppSession Session => AppSession.Current;

    public override string HelpKey => "deconnecter";

    public bool IsSysAdmin => Session.IsSysAdmin;

    [ObservableProperty] private bool _allBases;

    public ObservableCollection<UserSession> Sessions { get; } = new();

    public DeconnecterUserViewModel(SageDatabase currentBase)
    {
        _base = currentBase;
        Title = "Déconnexion des utilisateurs";
        Subtitle = "Sessions Sage connectées (base courante ou toutes les bases)";
    }

    public override Task InitializeAsync() => RefreshAsync();

    /// <summary>
    /// This is evaluated again on each use, so a command uses the AllBases value at the moment it
    /// runs. For example, with AllBases false it yields only the base given to the constructor.
    /// </summary>
    private IEnumerable<SageDatabase> TargetBases =>
        AllBases ? Session.Server.Databases : new[] { _base };

    [RelayCommand]
    private async Task Refresh()
    {
        IsBusy = true;
        // The list is cleared before the loop, so if one base fails to load, the collection keeps
        // only the sessions read before the failure.
        Sessions.Clear();
        try
        {
            foreach (var db in TargetBases)
            {
                var list = await Session.UserSessions.ListAsync(db);
                foreach (var s in list) Sessions.Add(s);
            }
        }
        catch (Exception ex) { Dialogs.Warn($"Lecture des sessions impossible : {ex.Message}", "BOSS"); }
        finally { IsBusy = false; }
    }

    private async Task RefreshAsync() => await Refresh();

    /// <summary>Déconnecte les sessions fantômes et la sélection, puis relit les sessions.</summary>
    [RelayCommand]
    private async Task DisconnectSelected()
    {
        // Only sessions that are selected, marked to force, and still alive need confirmation. If
        // the user declines, the method returns before anything is disconnected.
        var forced = Sessions.Where(x => x.Selected && x.ForceClose && x.IsAlive).ToList();
        if (forced.Count > 0)
        {
            var names = string.Join(", ", forced.Select(s => $"{s.UserName} ({s.HostName})"));
            // ForceClose sur une session encore connectée.
            if (!Dialogs.Confirm(
                $"{forced.Count} session(s) sélectionnée(s) avec « Forcer » sont TOUJOURS CONNECTÉES : {names}." +
                $"{Environment.NewLine}{Environment.NewLine}La déconnexion forcée peut interrompre le travail en cours de ces " +
                $"utilisateurs. Voulez-vous vraiment continuer ?",
                "Déconnexion forcée"))
            {
                return;
            }
        }

        IsBusy = true;
        try
        {
            foreach (var db in TargetBases)
            {
                // Ghost sessions are cleaned on every target base, even one with nothing selected.
                // The selection is then filtered by BaseName, so with two sessions selected on
                // base A and one on B, A receives two and B receives one.
                await Session.UserSessions.DisconnectGhostsAsync(db, IsSysAdmin);
                var sel = Sessions.Where(x => x.Selected && x.BaseName == db.Name).ToList();
                if (sel.Count > 0)
                    await Session.UserSessions.DisconnectSelectedAsync(db, sel, IsSysAdmin);
            }
        }
        catch (Exception ex) { Dialogs.Error($"Erreur : {ex.Message}", "BOSS"); }
        finally
        {
            IsBusy = false;
        }

        // This reload runs after the catch, so the list is re-read even when a disconnect failed.
        await RefreshAsync();
    }

    /// <summary>Déconnexion de toutes les sessions des bases classées Sage/Archive.</summary>
    [RelayCommand]
    private async Task DisconnectAll()
    {
        if (!Dialogs.Confirm(
            $"Attention ! Avant de lancer ce traitement, veillez à ce que tout le monde se déconnecte de Sage.{Environment.NewLine}" +
            $"Les utilisateurs encore connectés pourraient générer des anomalies dans Sage.{Environment.NewLine}{Environment.NewLine}" +
            "Voulez-vous vraiment continuer ?",
            "Déconnexion de tous les utilisateurs"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The service skips bases that are neither Sage 100 nor Sage 100 archive, so other
            // databases on the server keep their sessions.
            foreach (var db in TargetBases)
                await Session.UserSessions.DisconnectAllAsync(db, IsSysAdmin);
        }
        catch (Exception ex) { Dialogs.Error($"Erreur : {ex.Message}", "BOSS"); }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync();
    }

    /// <summary>
    /// The partial hook returns void, so the reload task is not awaited; Refresh reports its own
    /// read errors through a warning dialog.
    /// </summary>
    partial void OnAllBasesChanged(bool value) => RefreshAsync();
}
