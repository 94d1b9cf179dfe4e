using System.Collections.ObjectModel;
using BOSS.App.Infrastructure;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels;

/// <summary>Un fichier de sauvegarde (.bak ou .7z) du dossier choisi.</summary>
public sealed partial class RestoreRow : ObservableObject
{
    public required string Path { get; init; }
    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// Derived from the path on every read, not stored with the row.
    /// </summary>
    public string DatabaseName => RestoreService.DatabaseNameFor(Path);

    [ObservableProperty] private bool _selected;
    [ObservableProperty] private string _status = "";
}

/// <summary>Restauration de bases à partir des sauvegardes d'un dossier (<see cref="RestoreService"/>).</summary>
public sealed partial class RestaurationsViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;

    public override string HelpKey => "restaurations";

    public ObservableCollection<RestoreRow> Files { get; } = new();

    [ObservableProperty] private string _backupFolder = "";
    [ObservableProperty] private string _dataFolder = "";
    [ObservableProperty] private string _logFolder = "";
    [ObservableProperty] private string _filestreamFolder = "";
    [ObservableProperty] private string _sageFileFolder = "";
    [ObservableProperty] private bool _identicalPaths;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private double _overallProgress;
    [ObservableProperty] private string _summary = "";

    public RestaurationsViewModel()
    {
        Title = "Restaurations";
        Subtitle = "Restauration de bases à partir de fichiers .bak ou .7z";
    }

    /// <summary>Choix d'un dossier : "backup", "data", "log", "filestream" ou "sage".</summary>
    [RelayCommand]
    private void Browse(string? which)
    {
        if (Dialogs.PickFolder() is not { } f) return;
        // The folder dialog opens before the switch, so a null or unknown key discards the chosen
        // folder.
        switch (which)
        {
            // Only the backup folder triggers a listing; the other folders just record the path.
            case "backup": BackupFolder = f; List(); break;
            case "data": DataFolder = f; break;
            case "log": LogFolder = f; break;
            case "filestream": FilestreamFolder = f; break;
            case "sage": SageFileFolder = f; break;
        }
    }

    [RelayCommand]
    private void List()
    {
        // Cleared first, so a missing folder leaves an empty list rather than the previous one.
        Files.Clear();
        if (!Directory.Exists(BackupFolder)) { Dialogs.Info("Dossier des sauvegardes introuvable."); return; }
        // Top-level files only. The extension is matched case-insensitively and rows are sorted by
        // path, ignoring case.
        foreach (var f in Directory.EnumerateFiles(BackupFolder)
                     .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".bak" or ".7z")
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            Files.Add(new RestoreRow { Path = f });
        if (Files.Count == 0) Dialogs.Info("Aucune sauvegarde (.bak ou .7z) dans ce dossier.");
    }

    [RelayCommand] private void SelectAll() { foreach (var f in Files) f.Selected = true; }
    [RelayCommand] private void SelectNone() { foreach (var f in Files) f.Selected = false; }

    [RelayCommand]
    private async Task Run()
    {
        var selected = Files.Where(f => f.Selected).ToList();
        if (selected.Count == 0) { Dialogs.Info("Cochez au moins une sauvegarde."); return; }
        // Only the data folder is required; the log, filestream and Sage folders may stay empty.
        if (!IdenticalPaths && string.IsNullOrWhiteSpace(DataFolder))
        {
            Dialogs.Info("Indiquez le dossier des données, ou cochez « chemins identiques ».");
            return;
        }
        if (!Dialogs.Confirm($"Restaurer {selected.Count} base(s) ?\n\nUne base existante du même nom sera remplacée.", "Restaurations")) return;

        var options = new RestoreOptions
        {
            DataFolder = DataFolder, LogFolder = LogFolder, FilestreamFolder = FilestreamFolder,
            SageFileFolder = SageFileFolder, ServerName = Session.Config.ServerName, IdenticalPaths = IdenticalPaths
        };
        IsBusy = true;
        OverallProgress = 0;
        Summary = "";
        var lines = new List<string>();
        for (int n = 0; n < selected.Count; n++)
        {
            var row = selected[n];
            // The for variable is shared by every closure, so each file's callback needs its own
            // copy of the index.
            int done = n;
            row.Status = "En cours…";
            Progress = 0;
            // Overall progress counts finished files plus a fraction of the current one. For
            // example, the second of four files at 50% gives (1 + 0.5) * 100 / 4 = 37.5.
            var progress = new Progress<int>(p => { Progress = p; OverallProgress = (done + p / 100.0) * 100.0 / selected.Count; });
            try
            {
                var name = await Session.Restore.RestoreAsync(row.Path, options, progress);
                row.Status = "Restaurée : " + name;
                lines.Add($"{row.FileName} → {name} : restaurée");
            }
            catch (Exception ex)
            {
                row.Status = "Erreur : " + ex.Message;
                lines.Add($"{row.FileName} : ERREUR — {ex.Message}");
            }
            // Snaps to the file boundary after each file, whether it was restored or failed.
            OverallProgress = (n + 1) * 100.0 / selected.Count;
        }
        IsBusy = false;
        Summary = string.Join(Environment.NewLine, lines);
        // Refreshes the server's database list so the restored bases show up elsewhere; a failure
        // here is ignored.
        try { await Session.Server.ListDatabasesAsync(); } catch { /* la liste sera relue à la prochaine connexion */ }
    }
}
