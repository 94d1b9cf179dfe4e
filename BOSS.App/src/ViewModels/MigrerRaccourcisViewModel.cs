/*
 * Lets the user pick a folder and list the shortcut files that ShortcutMigrationService finds
 * there. The user then ticks the files to change and writes the entered SQL server name into the
 * ticked ones. List fills Files, and Migrate acts only on rows whose Selected flag is set, so List
 * has to run before Migrate has anything to process. When every file is updated, the outcome is
 * shown as a short info message; otherwise a warning lists the unchanged and failed paths.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using BOSS.App.Infrastructure;
using BOSS.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BOSS.App.ViewModels;

public partial class ShortcutRow : ObservableObject
{
    public required string Path { get; init; }
    /// <summary>
    /// Rows start ticked, so a freshly listed folder migrates every file unless the user unticks
    /// some.
    /// </summary>
    [ObservableProperty] private bool _selected = true;
}

public partial class MigrerRaccourcisViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;

    public override string HelpKey => "migrerraccourcis";
    private readonly ShortcutMigrationService _service = new();

    public ObservableCollection<ShortcutRow> Files { get; } = new();

    [ObservableProperty] private string _serverName = "";
    [ObservableProperty] private string _folderPath = "";
    [ObservableProperty] private bool _includeSubfolders;

    public MigrerRaccourcisViewModel()
    {
        // Prefilled from the session configuration; editing it here changes only this view model's
        // copy.
        ServerName = Session.Config.ServerName;
        Title = "Migration des raccourcis Sage";
        Subtitle = "Met à jour le serveur SQL dans les raccourcis (.gcm, .mae, .imo, .mdp, .arc, .prh)";
    }

    [RelayCommand]
    private void PickFolder()
    {
        var p = Dialogs.PickFolder("Dossier des raccourcis");
        if (p != null) FolderPath = p;
    }

    [RelayCommand]
    private void List()
    {
        // Clearing first makes a second listing replace the earlier rows instead of appending
        // duplicates.
        Files.Clear();
        foreach (var f in _service.ListShortcuts(FolderPath, IncludeSubfolders))
            Files.Add(new ShortcutRow { Path = f });
        if (Files.Count == 0) Dialogs.Info("Aucun fichier raccourci trouvé dans ce dossier.");
    }

    [RelayCommand]
    private void Migrate()
    {
        // A blank or whitespace-only name stops the migration before any file is touched.
        if (string.IsNullOrWhiteSpace(ServerName))
        {
            Dialogs.Warn("Le nom du serveur ne peut pas être vide.");
            return;
        }
        var selected = Files.Where(f => f.Selected).Select(f => f.Path).ToList();
        if (selected.Count == 0) { Dialogs.Info("Sélectionnez au moins un fichier."); return; }

        // The trimmed name is both confirmed and passed to the service, so leading or trailing
        // spaces never reach the files.
        if (!Dialogs.Confirm($"Mettre à jour le serveur « {ServerName.Trim()} » dans {selected.Count} fichier(s) ?",
            "Migration des raccourcis")) return;

        var (updated, unchanged, errors) = _service.Migrate(selected, ServerName.Trim());
        // Only a run with no unchanged and no failed file gets the short "Terminé" message;
        // anything else falls through to the detailed warning.
        if (errors.Count == 0 && unchanged.Count == 0)
        {
            Dialogs.Info($"{updated} fichier(s) mis à jour.", "Terminé");
            return;
        }
        var sb = new StringBuilder();
        sb.Append($"{updated} fichier(s) mis à jour.");
        if (unchanged.Count > 0)
            sb.Append($"{Environment.NewLine}{unchanged.Count} fichier(s) NON modifié(s) (aucune clé reconnue) :{Environment.NewLine}" +
                      string.Join(Environment.NewLine, unchanged));
        if (errors.Count > 0)
            sb.Append($"{Environment.NewLine}{errors.Count} en erreur :{Environment.NewLine}" + string.Join(Environment.NewLine, errors));
        // Each unchanged or failed path appears on its own line after its count, e.g. "3
        // fichier(s) mis à jour." then "1 fichier(s) NON modifié(s)..." and the path.
        Dialogs.Warn(sb.ToString());
    }
}
