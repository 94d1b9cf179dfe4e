/*
 * Renames analytic section codes within one chosen plan of the given database. InitializeAsync
 * loads the plans and selects the first one, and that selection starts a background load of the
 * plan's section codes into Keys. The user builds Rows by hand with Add or from a CSV with Import.
 * Run keeps the complete rows, asks for confirmation and calls the session's analytics service
 * with AllowFusion. It then shows the result, clears Rows and reloads Keys, with IsBusy set while
 * the rename runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BOSS.App.ViewModels;

/// <summary>
/// <b>Renommer — Sections analytiques</b>.
///
/// Sur la base choisie :
/// choix du plan → saisie des renommages (manuelle ou import CSV) → confirmation → exécution
/// (<see cref="AnalyticSectionService.RenameSectionsAsync"/>) → résumé des impacts.
/// </summary>
public partial class RenommerAnalytiqueViewModel : ViewModelBase
{
    /// <summary>
    /// Expression-bodied, so every read goes back to AppSession.Current instead of keeping a copy.
    /// </summary>
    private static AppSession Session => AppSession.Current;

    private readonly SageDatabase _db;

    public override string HelpKey => "renommeranalytique";

    /// <summary>Plans analytiques disponibles.</summary>
    public ObservableCollection<AnalyticPlan> Plans { get; } = new();

    /// <summary>
    /// Section codes of the selected plan. The list is replaced as a whole and never changed in
    /// place, so each assignment raises the generated change notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _keys = Array.Empty<string>();

    [ObservableProperty] private AnalyticPlan? _selectedPlan;

    /// <summary>Lignes saisies à appliquer.</summary>
    public ObservableCollection<RenameRowVM> Rows { get; } = new();

    [ObservableProperty] private string _selectedOld = "";
    [ObservableProperty] private string _newValue = "";

    /// <summary><c>ALLOWFUSION</c> : autorise la fusion quand le nouveau code existe déjà.</summary>
    [ObservableProperty] private bool _allowFusion;

    public RenommerAnalytiqueViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Renommer — Sections analytiques";
        Subtitle = $"Base {db.Name} • renommage par plan, répercuté dans les tables liées";
    }

    // ------------------------------------------------------------------
    // Initialisation / sélection
    // ------------------------------------------------------------------
    public override async Task InitializeAsync()
    {
        try
        {
            Plans.Clear();
            foreach (var p in await Session.Analytics.ListPlansAsync(_db))
                Plans.Add(p);

            // Setting SelectedPlan raises OnSelectedPlanChanged, which starts LoadSectionsAsync.
            // FirstOrDefault gives null when no plan was returned.
            SelectedPlan = Plans.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Dialogs.Warn($"Chargement des plans impossible : {ex.Message}");
        }
    }

    /// <summary>
    /// Fire-and-forget: a fast plan switch can start two loads, and only the one for the plan still
    /// selected sets Keys. Exceptions are caught inside LoadSectionsAsync, so the discarded task
    /// never faults.
    /// </summary>
    partial void OnSelectedPlanChanged(AnalyticPlan? value) => _ = LoadSectionsAsync();

    private async Task LoadSectionsAsync()
    {
        if (SelectedPlan is null)
        {
            Keys = Array.Empty<string>();
            return;
        }
        // The plan is captured before the await. After the await it is compared with SelectedPlan
        // again, so a load that finishes after the user has switched plans leaves Keys alone.
        var plan = SelectedPlan;
        try
        {
            var secs = await Session.Analytics.ListSectionsAsync(_db, plan.Number);
            if (plan == SelectedPlan) Keys = secs.Select(s => s.Code).ToList();
        }
        catch (Exception ex)
        {
            if (plan == SelectedPlan) Keys = Array.Empty<string>();
            // The warning is shown even when the failed load belongs to a plan that is no longer
            // selected.
            Dialogs.Warn($"Chargement des sections impossible : {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Saisie des renommages
    // ------------------------------------------------------------------
    [RelayCommand]
    private void Add()
    {
        // Coalescing to "" covers a binding that pushes null. Entries that are empty after
        // trimming are skipped without a message, and duplicate Old codes are not checked.
        var o = (SelectedOld ?? "").Trim();
        var n = (NewValue ?? "").Trim();
        if (o.Length == 0 || n.Length == 0) return;
        Rows.Add(new RenameRowVM { Old = o, New = n });
        SelectedOld = "";
        NewValue = "";
    }

    /// <summary>
    /// Import d'un CSV (séparateur <c>;</c>, ligne d'entête ignorée) :
    /// <c>ancien code;nouveau code</c>.
    /// </summary>
    [RelayCommand]
    private void Import()
    {
        var path = Dialogs.OpenFile("Fichier CSV (*.csv)|*.csv", "Importer un renommage");
        if (path is null) return;
        try
        {
            var lines = File.ReadAllLines(path, Encoding.Default);
            // Row 0 is skipped, so an empty or header-only file adds nothing. Imported rows are
            // appended to the rows already entered.
            for (var i = 1; i < lines.Length; i++)   // ligne 0 = entête
            {
                // Only the first two fields are read. For example, "A12 ; B34;note" gives Old
                // "A12" and New "B34". Lines with fewer than two fields are skipped.
                var f = lines[i].Split(';');
                if (f.Length < 2) continue;
                var o = f[0].Trim();
                var n = f[1].Trim();
                if (o.Length > 0 && n.Length > 0)
                    Rows.Add(new RenameRowVM { Old = o, New = n });
            }
        }
        catch (Exception ex) { Dialogs.Warn($"Lecture du CSV impossible : {ex.Message}"); }
    }

    // ------------------------------------------------------------------
    // Exécution
    // ------------------------------------------------------------------
    [RelayCommand]
    private async Task Run()
    {
        if (SelectedPlan is null)
        {
            Dialogs.Info("Choisissez d'abord un plan analytique.");
            return;
        }

        // Rows whose Old or New is blank are dropped here as well. Trimming only happens in Add
        // and Import.
        var mappings = Rows.Where(r => !string.IsNullOrWhiteSpace(r.Old) && !string.IsNullOrWhiteSpace(r.New))
                           .Select(r => new AnalyticRenameMapping(r.Old, r.New))
                           .ToList();
        if (mappings.Count == 0)
        {
            Dialogs.Info("Aucun renommage à appliquer.");
            return;
        }

        // The plan name comes from the plan's string form through interpolation.
        var msg = $"Renommer {mappings.Count} section(s) du plan « {SelectedPlan} » ?\n\n" +
                  "La modification est répercutée dans toutes les tables liées (documents, écritures…). " +
                  "Sauvegardez avant un traitement massif.";
        if (!Dialogs.Confirm(msg, "Renommage des sections analytiques")) return;

        IsBusy = true;
        try
        {
            var result = await Session.Analytics.RenameSectionsAsync(
                _db, SelectedPlan.Number, mappings, AllowFusion, false);

            // Rows are cleared and Keys reloaded only after the service call returns. If it
            // throws, the catch below runs and the rows stay in place for another attempt.
            ShowResult(result);
            Rows.Clear();
            await LoadSectionsAsync();
        }
        catch (Exception ex) { Dialogs.Error($"Erreur lors du renommage : {ex.Message}"); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Lists the number of impacted tables, the total rows changed, and the rejected and skipped
    /// entries. For example, 3 impacts and 120 rows give two count lines. Any entry in Errors
    /// appends the errors and switches to an error dialog; otherwise an info dialog is shown.
    /// </summary>
    private static void ShowResult(AnalyticRenameResult r)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Tables traitées : {r.Impacts.Count}");
        sb.AppendLine($"Lignes modifiées : {r.TotalRows}");
        foreach (var x in r.Rejected) sb.AppendLine("Rejeté : " + x);
        foreach (var x in r.Skipped)  sb.AppendLine("Ignoré : " + x);

        if (r.Errors.Count > 0)
        {
            foreach (var e in r.Errors) sb.AppendLine("Erreur : " + e);
            Dialogs.Error(sb.ToString(), "Renommage terminé (avec erreurs)");
        }
        else
        {
            Dialogs.Info(sb.ToString(), "Renommage terminé");
        }
    }
}
