/*
 * Edits a list of named maintenance plans loaded from PlanStore and turns them into daily Windows
 * scheduled tasks. Each MaintenancePlan is wrapped in a PlanRowVM whose setters write straight
 * into the model and raise change notifications. The page view model tracks the selected row and
 * an editable schedule time. It saves the whole list through PlanStore and runs the selected plan
 * at once with a PlanRunner built from the current AppSession services. It also creates or deletes
 * the plan's task, saving the plans before and after task creation. IsBusy covers each async
 * command and is reset in finally.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BOSS.App.ViewModels;

/// <summary>
/// Holds no copy of the plan: every edit changes the shared MaintenancePlan instance, which is
/// exactly what Save later collects through Model.
/// </summary>
public class PlanRowVM : ObservableObject
{
    public MaintenancePlan Model { get; }
    /// <summary>
    /// The editable text is built once from the list, so ["A", "B"] shows as "A; B".
    /// </summary>
    public PlanRowVM(MaintenancePlan model) { Model = model; _ignoredCsv = string.Join("; ", model.IgnoredDatabases); }

    public string Name { get => Model.Name; set { Model.Name = value; OnPropertyChanged(); } }
    /// <summary>
    /// Turning backup off also clears Compress and notifies its binding, so Compress is never left
    /// true without a backup; turning backup back on does not restore it.
    /// </summary>
    public bool DoBackup { get => Model.DoBackup; set { Model.DoBackup = value; OnPropertyChanged(); if (!value && Model.Compress) { Model.Compress = false; OnPropertyChanged(nameof(Compress)); } } }
    public bool Compress { get => Model.Compress; set { Model.Compress = value; OnPropertyChanged(); } }
    public bool ReduceLog { get => Model.ReduceLog; set { Model.ReduceLog = value; OnPropertyChanged(); } }
    public bool ReduceDatabase { get => Model.ReduceDatabase; set { Model.ReduceDatabase = value; OnPropertyChanged(); } }
    public bool Reindex { get => Model.Reindex; set { Model.Reindex = value; OnPropertyChanged(); } }
    public int RetentionDays { get => Model.RetentionDays; set { Model.RetentionDays = value; OnPropertyChanged(); } }
    public string BackupFolder { get => Model.BackupFolder; set { Model.BackupFolder = value; OnPropertyChanged(); } }

    private string _ignoredCsv;
    public string IgnoredCsv
    {
        get => _ignoredCsv;
        // Splits on ';', trims entries and drops empty ones, so " A ; ;B" becomes ["A", "B"],
        // while the raw text is kept as typed; null becomes an empty string and an empty list.
        set { _ignoredCsv = value ?? ""; Model.IgnoredDatabases = _ignoredCsv.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(); }
    }

    public string? ScheduledTime
    {
        get => Model.ScheduledTime;
        // Blank or whitespace input is stored as null, which means not scheduled; ScheduledLabel
        // is notified too because it is derived from the same value.
        set { Model.ScheduledTime = string.IsNullOrWhiteSpace(value) ? null : value; OnPropertyChanged(); OnPropertyChanged(nameof(ScheduledLabel)); }
    }
    public string ScheduledLabel => string.IsNullOrEmpty(Model.ScheduledTime) ? "—" : Model.ScheduledTime;

    // Types de bases concernées par le plan
    public bool HasSage100 { get => Has(SageDatabaseType.Sage100); set => Set(SageDatabaseType.Sage100, value); }
    public bool HasArchive100 { get => Has(SageDatabaseType.ArchiveSage100); set => Set(SageDatabaseType.ArchiveSage100, value); }
    public bool HasPaie { get => Has(SageDatabaseType.Paie); set => Set(SageDatabaseType.Paie, value); }
    public bool HasArchivePaie { get => Has(SageDatabaseType.ArchivePaie); set => Set(SageDatabaseType.ArchivePaie, value); }
    public bool HasBI { get => Has(SageDatabaseType.BiReporting); set => Set(SageDatabaseType.BiReporting, value); }
    public bool HasGP { get => Has(SageDatabaseType.GestionProduction); set => Set(SageDatabaseType.GestionProduction, value); }
    public bool HasAutre { get => Has(SageDatabaseType.Autre); set => Set(SageDatabaseType.Autre, value); }
    public bool Has1000 { get => Has(SageDatabaseType.Sage1000); set => Set(SageDatabaseType.Sage1000, value); }
    private bool Has(SageDatabaseType t) => Model.Types.Contains(t);
    /// <summary>
    /// Adds the type only if absent, so the list never holds duplicates; CallerMemberName makes the
    /// notification carry the calling property's name, e.g. HasPaie.
    /// </summary>
    private void Set(SageDatabaseType t, bool on, [System.Runtime.CompilerServices.CallerMemberName] string? property = null) { if (on) { if (!Model.Types.Contains(t)) Model.Types.Add(t); } else Model.Types.Remove(t); OnPropertyChanged(property); }
}

public partial class PlanificationViewModel : ViewModelBase
{
    /// <summary>
    /// Fallback shown when the selected plan has no scheduled time yet.
    /// </summary>
    private const string DefaultScheduleTime = "22:00";

    private static AppSession Session => AppSession.Current;
    public override string HelpKey => "planification";

    public ObservableCollection<PlanRowVM> Plans { get; } = new();
    [ObservableProperty] private PlanRowVM? _selectedPlan;
    [ObservableProperty] private string _scheduleTime = DefaultScheduleTime;
    [ObservableProperty] private string _log = "";

    public PlanificationViewModel()
    {
        Title = "Planification des sauvegardes";
        Subtitle = "Plans nommés • maintenance seule possible • planification Windows";
        foreach (var model in PlanStore.Load())
            Plans.Add(new PlanRowVM(model));
        // Setting the selection runs OnSelectedPlanChanged, so ScheduleTime already reflects the
        // first plan; with no stored plans it stays null and the time falls back to the default.
        SelectedPlan = Plans.FirstOrDefault();
    }

    // Quand on change de plan, on remet sous les yeux l'heure planifiée du plan
    // (un plan planifié en 20:00 doit afficher 20:00, pas l'heure du plan précédent).
    // 22:00 est préservé uniquement si le plan n'est pas encore planifié.
    partial void OnSelectedPlanChanged(PlanRowVM? value)
    {
        var t = value?.ScheduledTime;
        ScheduleTime = string.IsNullOrEmpty(t) ? DefaultScheduleTime : t;
    }

    [RelayCommand]
    private void New()
    {
        // With three plans the new one is named "Plan 4"; it is only in memory until Save or
        // Schedule writes the list.
        var row = new PlanRowVM(new MaintenancePlan { Name = $"Plan {Plans.Count + 1}", Types = { SageDatabaseType.Sage100 }, RetentionDays = 5 });
        Plans.Add(row);
        SelectedPlan = row;
    }

    [RelayCommand]
    private void Delete()
    {
        if (SelectedPlan == null) return;
        // Removes the row from the list only; nothing is written and no scheduled task is touched
        // here.
        Plans.Remove(SelectedPlan);
        SelectedPlan = Plans.FirstOrDefault();
    }

    [RelayCommand]
    private void Save()
    {
        var plans = Plans.Select(p => p.Model).ToList();
        PlanStore.Save(plans);
        Dialogs.Info("Plans enregistrés.", "Planification");
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        if (SelectedPlan == null) return;
        var f = Dialogs.PickFolder("Dossier de sauvegarde du plan");
        // A cancelled picker returns null and leaves the folder unchanged.
        if (f != null) SelectedPlan.BackupFolder = f;
    }

    [RelayCommand]
    private async Task RunNow()
    {
        if (SelectedPlan == null) return;
        IsBusy = true;
        Log = "";
        // Each reported line is appended to the log with a newline; Progress posts back through
        // the context captured when it is created.
        var progress = new Progress<string>(line => Log += line + Environment.NewLine);
        try
        {
            // A fresh runner is built per run from whatever services the session currently holds;
            // failures are appended to the log rather than shown in a dialog.
            var runner = new PlanRunner(Session.Server, Session.Backup, Session.Maintenance);
            await runner.RunAsync(SelectedPlan.Model, progress);
        }
        catch (Exception ex) { Log += "ERREUR : " + ex.Message + Environment.NewLine; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Schedule()
    {
        if (SelectedPlan == null) return;
        // "22:00" parses to 22 hours; anything TimeSpan cannot parse stops here with a warning.
        if (!TimeSpan.TryParse(ScheduleTime, out var time))
        {
            Dialogs.Warn("Heure invalide (format HH:mm).", "BOSS");
            return;
        }
        // Demande le compte Windows qui exécutera la tâche — la tâche tourne sous ce compte,
        // ce qui permet d'exécuter correctement (accès aux sauvegardes, partages réseau, SQL).
        var creds = Dialogs.AskCredentials(ScheduledTaskService.CurrentUser);
        // Null means the credentials dialog was cancelled.
        if (creds == null) return;
        var (user, password) = creds.Value;
        // Both a user name and a non-empty password are required before any task is created.
        if (string.IsNullOrWhiteSpace(user) || password.Length == 0)
        {
            Dialogs.Warn("Le compte et le mot de passe sont requis pour créer la tâche.", "Planification");
            return;
        }
        // sauvegarde des plans d'abord
        PlanStore.Save(Plans.Select(p => p.Model).ToList());

        // The task launches the running executable; an empty path is passed if the process path is
        // unknown.
        var exe = Environment.ProcessPath ?? "";
        IsBusy = true;
        Log = "Création de la tâche planifiée…";
        try
        {
            var (ok, detail) = await ScheduledTaskService.CreateDailyAsync(exe, SelectedPlan.Name, time, user, password);
            if (ok)
            {
                // Formats as two-digit hours and minutes, so a parsed 7:05 becomes "07:05"; the
                // second save persists this scheduled time.
                SelectedPlan.ScheduledTime = time.ToString(@"hh\:mm");
                PlanStore.Save(Plans.Select(p => p.Model).ToList());
                Log = "";
                Dialogs.Info(
                    $"Tâche planifiée créée : « {ScheduledTaskService.TaskName(SelectedPlan.Name)} » à {SelectedPlan.ScheduledTime}, tous les jours, sous le compte {user}.",
                    "Planification");
            }
            else
            {
                // La commande manuelle n'est qu'un filet de secours, pas l'action principale.
                Log = "Création impossible — vérifiez le compte, le mot de passe et vos droits."
                    + Environment.NewLine + "Détail : " + detail
                    + Environment.NewLine + Environment.NewLine
                    + "Commande équivalente (invite administrateur, remplacez le mot de passe) :" + Environment.NewLine
                    + ScheduledTaskService.ManualCommand(exe, SelectedPlan.Name, time, user);
                // The logged manual command is built without the password, which the user must
                // supply.
                Dialogs.Warn("Création de la tâche impossible. Détails dans le journal ci-dessous.", "Planification");
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Unschedule()
    {
        if (SelectedPlan == null) return;
        IsBusy = true;
        try
        {
            // The task is located from the plan name alone, the same name used when it was
            // created.
            var (ok, detail) = await ScheduledTaskService.DeleteAsync(SelectedPlan.Name);
            if (ok)
            {
                // Clearing the time turns the label back into a dash, and the save records the
                // plan as unscheduled.
                SelectedPlan.ScheduledTime = null;
                PlanStore.Save(Plans.Select(p => p.Model).ToList());
                Dialogs.Info("Tâche planifiée supprimée.", "Planification");
            }
            else Dialogs.Warn("Suppression impossible : " + detail, "Planification");
        }
        finally { IsBusy = false; }
    }
}
