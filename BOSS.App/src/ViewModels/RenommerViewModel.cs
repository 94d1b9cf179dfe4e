using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels;

/// <summary>Renommage en masse des codes d'une table Sage (<see cref="RenameService"/>).</summary>
public sealed partial class RenommerViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;

    private readonly SageDatabase _db;
    private readonly RenameDefinition _def;

    public override string HelpKey => "renommer";

    /// <summary>Caractères admis dans un code de cette table.</summary>
    public Regex AllowedChars => _def.AllowedChars;

    public int MaxLength => _def.MaxLength;

    public ObservableCollection<RenameRowVM> Rows { get; } = new();

    [ObservableProperty] private IReadOnlyList<string> _keys = Array.Empty<string>();
    [ObservableProperty] private string _selectedOld = "";
    [ObservableProperty] private string _newValue = "";
    [ObservableProperty] private bool _allowFusion;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";

    public RenommerViewModel(SageDatabase db, RenameDefinition def)
    {
        _db = db;
        _def = def;
        Title = "Renommer — " + def.Label;
        Subtitle = $"Base {db.Name} • {def.KeyColumn} renommé dans toutes les tables liées";
    }

    public override async Task InitializeAsync()
    {
        try { Keys = await Session.Rename.ListKeysAsync(_db, _def); }
        catch (Exception ex) { Dialogs.Warn("Chargement impossible : " + ex.Message); }
    }

    [RelayCommand]
    private void Add()
    {
        var o = (SelectedOld ?? "").Trim();
        var n = (NewValue ?? "").Trim();
        if (o.Length == 0 || n.Length == 0) return;
        Rows.Add(new RenameRowVM { Old = o, New = n });
        SelectedOld = "";
        NewValue = "";
    }

    /// <summary>CSV « ancien;nouveau », ligne d'en-tête ignorée.</summary>
    [RelayCommand]
    private void Import()
    {
        var path = Dialogs.OpenFile("Fichier CSV (*.csv)|*.csv", "Importer un renommage");
        if (path is null) return;
        try
        {
            var lines = File.ReadAllLines(path, Encoding.Default);
            for (var i = 1; i < lines.Length; i++)
            {
                var f = lines[i].Split(';');
                if (f.Length >= 2 && f[0].Trim().Length > 0 && f[1].Trim().Length > 0)
                    Rows.Add(new RenameRowVM { Old = f[0].Trim(), New = f[1].Trim() });
            }
        }
        catch (Exception ex) { Dialogs.Warn("Lecture du CSV impossible : " + ex.Message); }
    }

    [RelayCommand]
    private async Task Run()
    {
        // Rows are not re-checked for blank codes here, so a row emptied by editing after Add or
        // Import is passed on as it stands.
        var mappings = Rows.Select(r => new RenameMapping(r.Old, r.New)).ToList();
        if (mappings.Count == 0) { Dialogs.Info("Aucun renommage à appliquer."); return; }
        if (!Dialogs.Confirm($"Renommer {mappings.Count} code(s) « {_def.Label} » ?\n\n" +
                             "Le changement est répercuté dans toutes les tables liées. Sauvegardez avant un renommage massif.",
                "Renommage")) return;
        IsBusy = true;
        try
        {
            // Progress<T> posts its callback to the context it was created on, so these bound
            // properties are set on the UI thread.
            var progress = new Progress<RenameProgress>(p =>
            {
                // Percentage of columns done. For example, 3 of 12 gives 25. A zero total shows 0
                // instead of dividing by zero.
                Progress = p.TotalColumns > 0 ? p.CurrentColumn * 100.0 / p.TotalColumns : 0;
                ProgressText = $"{p.CurrentColumn} / {p.TotalColumns} — {p.CurrentTarget}";
            });
            var r = await Session.Rename.RenameAsync(_db, _def, mappings, AllowFusion, progress);
            var sb = new StringBuilder();
            sb.AppendLine($"Renommages appliqués : {r.MappingsApplied}");
            sb.AppendLine($"Colonnes traitées : {r.ColumnsProcessed} — lignes modifiées : {r.RowsAffected}");
            if (r.MappingsRejected > 0) sb.AppendLine($"Rejetés ({r.MappingsRejected}) : {string.Join(", ", r.RejectedKeys)}");
            foreach (var e in r.Errors) sb.AppendLine("Erreur : " + e);
            if (r.Errors.Count > 0) Dialogs.Error(sb.ToString(), "Renommage terminé (avec erreurs)");
            else Dialogs.Info(sb.ToString(), "Renommage terminé");
            // Cleared once the summary is shown, even when errors were reported; only a thrown
            // exception keeps the rows.
            Rows.Clear();
            // Re-read so renamed codes drop out of the suggestions and the new ones appear.
            Keys = await Session.Rename.ListKeysAsync(_db, _def);
        }
        catch (Exception ex) { Dialogs.Error("Erreur lors du renommage : " + ex.Message); }
        finally { IsBusy = false; ProgressText = ""; Progress = 0; }
    }
}
