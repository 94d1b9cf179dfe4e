using System.Collections.ObjectModel;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;

namespace BOSS.App.ViewModels;

/// <summary>
/// Sessions Sage 100 et verrous : purge des verrous des sessions mortes ou d'une session ; sur une
/// base SPC, liste des verrous posés ; ailleurs, recherche d'une fiche par son code et levée de son
/// verrou.
/// </summary>
public sealed partial class VerrousViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;
    private readonly SageDatabase _db;

    public override string HelpKey => "verrous";

    /// <summary>La liste des verrous posés n'existe qu'en mode mutualisé (SPC) ; la recherche par fiche ailleurs.</summary>
    public bool IsSpc => Session.IsSpc;
    public bool IsNotSpc => !IsSpc;

    public ObservableCollection<UserSession> Sessions { get; } = new();
    public ObservableCollection<RecordLock> Locks { get; } = new();
    public ObservableCollection<LockCandidate> Candidates { get; } = new();
    public IReadOnlyList<LockTarget> Targets => LockTarget.All;

    [ObservableProperty] private UserSession? _selectedSession;
    [ObservableProperty] private RecordLock? _selectedLock;
    [ObservableProperty] private LockTarget _selectedTarget = LockTarget.All[0];
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private LockCandidate? _selectedCandidate;

    public VerrousViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Gestion des verrous Sage 100";
        Subtitle = $"Base {db.Name} • sessions, purge et levée des verrous";
    }

    public override Task InitializeAsync() => Refresh();

    [RelayCommand]
    private async Task Refresh()
    {
        IsBusy = true;
        try
        {
            Sessions.Clear();
            foreach (var s in await Session.Locks.ListSessionsAsync(_db)) Sessions.Add(s);
            if (IsSpc)
            {
                Locks.Clear();
                foreach (var l in await Session.Locks.ListLocksAsync(_db)) Locks.Add(l);
            }
        }
        catch (Exception ex) { Dialogs.Warn("Lecture des sessions impossible : " + ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>Exécute une action puis relit sessions et verrous.</summary>
    private async Task ActAsync(Func<Task> action, string done)
    {
        IsBusy = true;
        try
        {
            await action();
            Dialogs.Info(done, "Verrous");
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
        await Refresh();
    }

    [RelayCommand]
    private Task PurgeOrphans() => ActAsync(() => Session.Locks.PurgeOrphanLocksAsync(_db), "Verrous des sessions mortes purgés.");

    [RelayCommand]
    private Task PurgeSession()
    {
        if (SelectedSession is not { } s) { Dialogs.Info("Sélectionnez une session."); return Task.CompletedTask; }
        if (s.IsAlive && !Dialogs.Confirm($"La session de {s.UserName} ({s.HostName}) est vivante : purger ses verrous peut lui faire perdre sa saisie. Continuer ?", "Verrous"))
            return Task.CompletedTask;
        return ActAsync(() => Session.Locks.PurgeSessionLocksAsync(_db, s.CbSession), $"Verrous de la session {s.CbSession} purgés.");
    }

    [RelayCommand]
    private Task RemoveLock()
    {
        if (SelectedLock is not { } l) { Dialogs.Info("Sélectionnez un verrou."); return Task.CompletedTask; }
        if (!Dialogs.Confirm($"Supprimer le verrou de {l.UserName} sur {l.CibleLabel} ?\n\nSi le détenteur est encore connecté, " +
                             "il continuera de croire qu'il détient le verrou.", "Supprimer ce verrou")) return Task.CompletedTask;
        return ActAsync(() => Session.Locks.RemoveLockAsync(_db, l), "Verrou supprimé.");
    }

    [RelayCommand]
    private async Task Search()
    {
        if (string.IsNullOrWhiteSpace(Code)) { Dialogs.Info("Saisissez le code exact de la fiche."); return; }
        IsBusy = true;
        Candidates.Clear();
        try
        {
            foreach (var c in await Session.Locks.SearchCandidatesAsync(_db, SelectedTarget, Code.Trim())) Candidates.Add(c);
            if (Candidates.Count == 0) Dialogs.Info("Aucune fiche ne porte ce code.");
        }
        catch (Exception ex) { Dialogs.Error("Recherche impossible : " + ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Unlock()
    {
        if (SelectedCandidate is not { } c) { Dialogs.Info("Sélectionnez la fiche verrouillée."); return; }
        if (!Dialogs.Confirm($"Lever le verrou de « {c.Label} » ?\n\nUn utilisateur en train de modifier cette fiche peut perdre sa saisie.",
                "Lever le verrou")) return;
        IsBusy = true;
        try
        {
            bool freed = await Session.Locks.UnlockRecordAsync(_db, SelectedTarget.Table, c.Marq);
            c.Locked = !freed;
            Dialogs.Info(freed ? "Verrou levé." : "Le verrou est toujours présent.", "Lever le verrou");
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
        await Search();
    }
}
