/*
 * Builds a list of pairs of a tiers account and a payment model title. Pairs are either picked one
 * at a time from lists loaded from the Sage database or imported from a semicolon-separated CSV.
 * The list is then handed to the session's treatment service, which deletes the existing payments
 * of those tiers and inserts the model's payments. InitializeAsync fills the two pick lists, Add
 * and Import append to Rows, and Run consumes Rows and clears it only on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;

namespace BOSS.App.ViewModels;

public partial class ModeleReglementViewModel : ViewModelBase
{
    private readonly SageDatabase _db;
    public override string HelpKey => "modelereglement";

    public ModeleReglementViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Modèles de règlement";
        Subtitle = "Base " + db.Name + " • affecte un modèle de règlement à des tiers";
    }

    public ObservableCollection<string> Tiers { get; } = new();
    public ObservableCollection<string> Models { get; } = new();
    public ObservableCollection<PairRow> Rows { get; } = new();

    [ObservableProperty] private string _selectedTier = "";
    [ObservableProperty] private string _selectedModel = "";

    public override async Task InitializeAsync()
    {
        try
        {
            // Both queries share one try, so a failure in the second leaves Tiers filled and
            // Models empty, and only a warning is shown.
            var t = await AppSession.Current.Sql.QueryAsync(_db.Name,
                $"SELECT CT_Num AS k FROM [{_db.Schema}].F_COMPTET ORDER BY CT_Num");
            // A null cell becomes an empty string rather than being skipped.
            Tiers.Clear(); foreach (DataRow r in t.Rows) Tiers.Add(r["k"]?.ToString() ?? "");

            var m = await AppSession.Current.Sql.QueryAsync(_db.Name,
                $"SELECT MR_Intitule AS k FROM [{_db.Schema}].F_MODELER WHERE MR_Intitule<>'' ORDER BY MR_Intitule");
            Models.Clear(); foreach (DataRow r in m.Rows) Models.Add(r["k"]?.ToString() ?? "");
        }
        catch (Exception ex) { Dialogs.Warn("Chargement impossible : " + ex.Message); }
    }

    [RelayCommand]
    private void Add()
    {
        // The pair is added only when both trimmed values are non-empty, but both selections are
        // reset either way, so a half-filled entry is discarded.
        var ct = (SelectedTier ?? "").Trim();
        var mr = (SelectedModel ?? "").Trim();
        if (ct.Length > 0 && mr.Length > 0) Rows.Add(new PairRow { First = ct, Second = mr });
        SelectedTier = SelectedModel = "";
    }

    [RelayCommand]
    private void Import()
    {
        var path = Dialogs.OpenFile("Fichier CSV (*.csv)|*.csv", "Importer (Tiers;Modèle)");
        if (path == null) return;
        try
        {
            var lines = File.ReadAllLines(path, System.Text.Encoding.Default);
            // Starting at 1 skips the first line as a header; "C001;30 jours" yields (C001, 30
            // jours), "C002;" is ignored, extra columns are dropped, and duplicates are not
            // checked.
            for (int i = 1; i < lines.Length; i++)
            {
                var p = lines[i].Split(';');
                if (p.Length >= 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
                    Rows.Add(new PairRow { First = p[0].Trim(), Second = p[1].Trim() });
            }
        }
        catch (Exception ex) { Dialogs.Warn("Lecture du CSV impossible : " + ex.Message); }
    }

    [RelayCommand]
    private async Task Run()
    {
        if (Rows.Count == 0) { Dialogs.Info("Ajoutez au moins un tiers."); return; }
        if (!Dialogs.Confirm(
                $"Appliquer un modèle de règlement à {Rows.Count} tiers ?\n\n" +
                "Les règlements existants de ces tiers seront SUPPRIMÉS puis remplacés par ceux du modèle. " +
                "Cette action n'est pas réversible. Sauvegardez avant un traitement massif.",
                "Modèles de règlement")) return;

        IsBusy = true;
        try
        {
            // The pairs are copied into a list before the await, so the service works on a
            // snapshot taken at that moment.
            var pairs = Rows.Select(r => (r.First, r.Second)).ToList();
            var n = await AppSession.Current.Treatment.ApplyPaymentModelsAsync(_db, pairs);
            Dialogs.Info($"Modèles appliqués : anciens règlements supprimés, {n} nouveau(x) règlement(s) inséré(s).", "Terminé");
            // On failure Rows is kept so the same batch can be retried.
            Rows.Clear();
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
    }
}

public partial class PairRow : ObservableObject
{
    /// <summary>
    /// First holds the tiers account and Second the payment model title, as filled by Add and
    /// Import.
    /// </summary>
    [ObservableProperty] private string _first = "";
    [ObservableProperty] private string _second = "";
}
