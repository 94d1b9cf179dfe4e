using System.Collections.ObjectModel;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;

namespace BOSS.App.ViewModels;

/// <summary>
/// Clôture des écritures comptables : par exercice (obligatoire) et, en option, journal par journal.
/// </summary>
public sealed partial class ClotureViewModel : ViewModelBase
{
    private readonly SageDatabase _db;
    private static AppSession Session => AppSession.Current;

    public ClotureViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Clôture des écritures comptables";
        Subtitle = "Base " + db.Name + " • clôture/déclôture par exercice et journal(x)";
    }

    public override string HelpKey => "cloture";

    public ObservableCollection<Exercice> Exercices { get; } = [];
    public ObservableCollection<JournalRow> Journaux { get; } = [];

    /// <summary>
    /// Quand vrai, on clôture SUR UN EXERCICE ENTIER — on ne peut pas choisir un journal
    /// en particulier. Quand faux, on peut cibler un ou plusieurs journaux.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeJournauxSpecifiques), nameof(AfficherJournaux), nameof(AfficherOptionLettrage))]
    private bool _modeExerciceComplet = true;

    [ObservableProperty]
    private Exercice? _selectedExercice;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TraitementChoisi), nameof(AfficherJournaux))]
    private bool _traitementCloture;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TraitementChoisi), nameof(AfficherJournaux), nameof(AfficherOptionLettrage))]
    private bool _traitementDecloture;

    public bool TraitementChoisi => TraitementCloture || TraitementDecloture;

    public bool ModeJournauxSpecifiques => !ModeExerciceComplet;

    /// <summary>La liste des journaux ne s'affiche que si un traitement est sélectionné ET qu'on est passé en mode journaux spécifiques.</summary>
    public bool AfficherJournaux => TraitementChoisi && ModeJournauxSpecifiques;

    /// <summary>La suppression du lettrage n'a de sens qu'à la déclôture (ignorée sinon) sur tout l'exercice — autoriser cocher à la clôture serait trompeur.</summary>
    public bool AfficherOptionLettrage => TraitementDecloture && ModeExerciceComplet;

    [ObservableProperty] private bool _supprimerLettrage;

    /// <summary>
    /// Only TraitementDecloture resets SupprimerLettrage; switching to specific-journal mode leaves
    /// it set, and Decloturer blocks that case.
    /// </summary>
    partial void OnTraitementDeclotureChanged(bool value)
    {
        // Unticking reopening also clears the matching option, so a hidden tick can't carry over
        // to a later reopening.
        if (!value) SupprimerLettrage = false; // la suppression du lettrage est forcément réinitialisée si on retombe sur « Clôturer »
    }

    public override async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var exercices = await _db.GetExercicesAsync();
            Exercices.Clear();
            foreach (var e in exercices) Exercices.Add(e);
            // Le dernier exercice non archivé est présélectionné — si tous sont archivés, le tout dernier de la liste.
            SelectedExercice = Exercices.LastOrDefault(e => !e.Archive) ?? Exercices.LastOrDefault();

            // Square brackets inside the schema name are doubled so the name can't close the [..]
            // quoting early; a null schema becomes an empty name.
            var schema = (_db.Schema ?? "").Replace("]", "]]");
            var dt = await Session.Sql.QueryAsync(_db.Name,
                $"SELECT JO_Num AS k FROM [{schema}].F_JOURNAUX ORDER BY JO_Num");
            Journaux.Clear();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                var code = r["k"]?.ToString() ?? "";
                // Rows with a null or empty JO_Num are skipped, so every listed journal has a
                // non-empty code.
                if (code.Length > 0) Journaux.Add(new JournalRow { Code = code });
            }
        }
        catch (Exception ex) { Dialogs.Warn("Chargement impossible : " + ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void SelectAllJournaux() => SetSelection(true);
    [RelayCommand] private void SelectNoneJournaux() => SetSelection(false);

    /// <summary>
    /// Each row is set one by one; a view bound to Selected is refreshed for every row.
    /// </summary>
    private void SetSelection(bool v)
    {
        foreach (var j in Journaux) j.Selected = v;
    }

    /// <summary>
    /// In whole-year mode the journal ticks are ignored and an empty list is returned; an empty
    /// list means every journal of the year, as LibelleCible shows.
    /// </summary>
    private List<string> JournauxSelectionnes =>
        ModeExerciceComplet ? [] : Journaux.Where(j => j.Selected).Select(j => j.Code).ToList();

    private string LibelleCible(List<string> journaux) => journaux.Count == 0
        ? "TOUS les journaux de l'exercice"
        : $"{journaux.Count} journal(aux) sélectionné(s) ({string.Join(", ", journaux)})";

    /// <summary>
    /// No row is changed unless a year is selected and the dialog is confirmed; any exception is
    /// shown to the user rather than rethrown.
    /// </summary>
    [RelayCommand]
    private async Task Cloturer()
    {
        if (SelectedExercice == null) { Dialogs.Info("Sélectionnez un exercice."); return; }
        var journaux = JournauxSelectionnes;
        if (!Dialogs.Confirm(
                $"Clôturer les écritures de « {SelectedExercice.Label} » — {LibelleCible(journaux)} ?\n\n" +
                "Cette action verrouille les écritures comptables de la période (elles ne seront plus " +
                "modifiables dans Sage) et marque l'exercice comme archivé. " +
                "Une déclôture reste possible ensuite, mais sauvegardez avant de continuer.",
                "Clôture des écritures comptables")) return;
        IsBusy = true;
        try
        {
            // The count is passed through as returned and covers both journal and entry rows, as
            // the message says.
            var n = await Session.Treatment.CloturerEcrituresAsync(_db, SelectedExercice, journaux);
            Dialogs.Info(
                $"Clôture effectuée : {n} ligne(s) affectée(s) (journaux + écritures).\n\n" +
                "Veuillez fermer votre application Sage pour accéder aux modifications effectuées.", "Terminé");
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Decloturer()
    {
        if (SelectedExercice == null) { Dialogs.Info("Sélectionnez un exercice."); return; }
        var journaux = JournauxSelectionnes;
        // The end date of the year whose Index is one lower, or null when there is none (the first
        // year, or a gap in the numbering).
        var prec = Exercices.FirstOrDefault(e => e.Index == SelectedExercice.Index - 1)?.Fin;
        // This check is needed even though the option is hidden outside whole-year mode: with at
        // least one journal ticked, clearing matching is refused before any confirmation.
        if (SupprimerLettrage && journaux.Count > 0)
        {
            Dialogs.Warn("La suppression du lettrage n'est possible que sur TOUS les journaux de l'exercice — décochez la sélection de journaux, ou décochez cette option.");
            return;
        }
        var avertLettrage = SupprimerLettrage ? "\n\nATTENTION, tout le lettrage sera supprimé sur l'ensemble de l'exercice sélectionné !" : "";
        if (!Dialogs.Confirm(
                $"Déclôturer les écritures de « {SelectedExercice.Label} » — {LibelleCible(journaux)} ?\n\n" +
                "Cette action déverrouille les écritures comptables de la période et démarque l'exercice comme archivé. " +
                "Action sensible, normalement réservée au support — sauvegardez avant de continuer." + avertLettrage,
                "Déclôture des écritures comptables")) return;
        IsBusy = true;
        try
        {
            var n = await Session.Treatment.DecloturerEcrituresAsync(_db, SelectedExercice, prec, journaux, SupprimerLettrage);
            Dialogs.Info(
                $"Déclôture effectuée : {n} ligne(s) affectée(s) (journaux + écritures).\n\n" +
                "Veuillez fermer votre application Sage pour accéder aux modifications effectuées.", "Terminé");
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
    }
}
