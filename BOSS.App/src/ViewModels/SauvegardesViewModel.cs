using System.Collections.ObjectModel;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels;

/// <summary>Une base du serveur dans la liste des sauvegardes.</summary>
public sealed partial class BackupRow : ObservableObject
{
    public required SageDatabase Db { get; init; }
    public string Name => Db.Name;
    public string Owner { get; init; } = "";
    public SageClassification? Classification { get; set; }

    [ObservableProperty] private bool _selected;
    [ObservableProperty] private string _typeLabel = "…";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _status = "";
}

/// <summary>Sauvegarde d'une ou plusieurs bases du serveur (<see cref="BackupService"/>).</summary>
public sealed partial class SauvegardesViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;

    public override string HelpKey => "sauvegardes";

    public ObservableCollection<BackupRow> Bases { get; } = new();

    [ObservableProperty] private string _folder = "";
    [ObservableProperty] private bool _nativeCompression;
    [ObservableProperty] private bool _sevenZip;
    [ObservableProperty] private bool _nativeCompressionAvailable;
    [ObservableProperty] private bool _reduceLog;
    [ObservableProperty] private bool _reduceDatabase;
    [ObservableProperty] private bool _detach;
    [ObservableProperty] private bool _fixAutoClose = true;
    [ObservableProperty] private bool _fixLogicalNames = true;
    [ObservableProperty] private bool _ownerToSa;
    [ObservableProperty] private double _overallProgress;

    public SauvegardesViewModel()
    {
        Title = "Sauvegardes";
        Subtitle = "Sauvegarde des bases cochées dans le dossier de destination";
    }

    /// <summary>Les deux compressions s'excluent.</summary>
    partial void OnNativeCompressionChanged(bool value) { if (value) SevenZip = false; }
    /// <summary>
    /// Each handler clears the other only when switching on. Setting false triggers nothing, so the
    /// pair never calls back and forth.
    /// </summary>
    partial void OnSevenZipChanged(bool value) { if (value) NativeCompression = false; }

    public override async Task InitializeAsync()
    {
        IsBusy = true;
        Bases.Clear();
        try
        {
            NativeCompressionAvailable = await Session.Maintenance.SupportsBackupCompressionAsync();
            Dictionary<string, DatabaseInfo> info;
            // If owners cannot be read, the list still loads with blank owners.
            try { info = await Session.Backup.GetDatabaseInfoAsync(); }
            catch { info = new Dictionary<string, DatabaseInfo>(StringComparer.OrdinalIgnoreCase); }
            // Keeps the first database of each name, so duplicated names give a single row.
            foreach (var d in Session.Server.Databases.DistinctBy(d => d.Name))
                Bases.Add(new BackupRow { Db = d, Owner = info.TryGetValue(d.Name, out var i) ? i.Owner : "" });
            // Classification runs after all rows exist. A failure marks only that row
            // "Indéterminé", leaves its Classification null and does not stop the others.
            foreach (var row in Bases)
            {
                try
                {
                    row.Classification = await row.Db.GetClassificationAsync();
                    row.TypeLabel = row.Classification.Label;
                }
                catch { row.TypeLabel = "Indéterminé"; }
            }
        }
        catch (Exception ex) { Dialogs.Warn("Chargement des bases impossible : " + ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Browse()
    {
        if (Dialogs.PickFolder("Dossier de destination des sauvegardes") is { } f) Folder = f;
    }

    [RelayCommand] private void SelectAll() { foreach (var b in Bases) b.Selected = true; }
    [RelayCommand] private void SelectNone() { foreach (var b in Bases) b.Selected = false; }

    /// <summary>Coche les bases d'un type (sans décocher les autres).</summary>
    [RelayCommand]
    private void Filter(string? type)
    {
        // Null or unknown names return without change. Enum.TryParse also accepts numeric strings,
        // and by default it is case-sensitive.
        if (!Enum.TryParse<SageDatabaseType>(type, out var wanted)) return;
        foreach (var b in Bases)
            if (b.Classification?.Matches(wanted) == true) b.Selected = true;
    }

    [RelayCommand]
    private async Task Run()
    {
        var selected = Bases.Where(b => b.Selected).ToList();
        if (selected.Count == 0) { Dialogs.Info("Cochez au moins une base."); return; }
        if (string.IsNullOrWhiteSpace(Folder)) { Dialogs.Info("Indiquez le dossier de destination."); return; }
        string tools = AppContext.BaseDirectory;
        // This only warns; the run goes on with SevenZip still set in the options.
        if (SevenZip && !BackupService.IsSevenZipAvailable(tools))
            Dialogs.Warn("7za.exe introuvable à côté de l'exe : sauvegardes non compressées (.bak).");

        var options = new BackupOptions
        {
            Folder = Folder, ToolsDirectory = tools, SevenZip = SevenZip, NativeCompression = NativeCompression,
            ReduceLog = ReduceLog, ReduceDatabase = ReduceDatabase, Detach = Detach,
            FixAutoClose = FixAutoClose, FixLogicalNames = FixLogicalNames, OwnerToSa = OwnerToSa
        };
        IsBusy = true;
        OverallProgress = 0;
        var errors = new List<string>();
        // Read before the try so the finally revokes exactly the two accounts that were granted
        // rights.
        string serviceAccount = Session.Server.ServiceAccount, user = FilePermissionService.CurrentUserAccount;
        try
        {
            // Le service SQL écrit le .bak ; l'utilisateur courant l'archive en .7z.
            FilePermissionService.GrantFullControl(serviceAccount, Folder);
            FilePermissionService.GrantFullControl(user, Folder);
            for (int n = 0; n < selected.Count; n++)
            {
                var row = selected[n];
                row.Progress = 0;
                row.Status = "En cours…";
                // Copy of the loop index for the callback, since the for variable is shared by
                // every closure.
                int done = n;
                var progress = new Progress<int>(p =>
                {
                    row.Progress = p;
                    // For example, the third of five bases at 40% gives (2 + 0.4) * 100 / 5 = 48.
                    OverallProgress = (done + p / 100.0) * 100.0 / selected.Count;
                });
                try
                {
                    var file = await Session.Backup.BackupAsync(row.Db, options, progress);
                    row.Status = "Sauvegardée : " + Path.GetFileName(file);
                }
                catch (Exception ex)
                {
                    row.Status = "Erreur : " + ex.Message;
                    errors.Add($"{row.Name} : {ex.Message}");
                }
                OverallProgress = (n + 1) * 100.0 / selected.Count;
            }
        }
        catch (Exception ex) { errors.Add(ex.Message); }
        finally
        {
            // In a finally so the rights granted above are withdrawn even when the loop or a grant
            // failed.
            try
            {
                FilePermissionService.RevokeFullControl(serviceAccount, Folder);
                FilePermissionService.RevokeFullControl(user, Folder);
            }
            catch { /* droits laissés en place : sans incidence sur les sauvegardes faites */ }
            IsBusy = false;
        }
        // The saved count is the selection minus the errors. For example, 5 selected with 2 errors
        // reports 3.
        if (errors.Count == 0) Dialogs.Info($"{selected.Count} base(s) sauvegardée(s).", "Sauvegardes");
        else Dialogs.Warn($"{selected.Count - errors.Count} base(s) sauvegardée(s), {errors.Count} erreur(s) :\n" + string.Join("\n", errors), "Sauvegardes");
    }
}
