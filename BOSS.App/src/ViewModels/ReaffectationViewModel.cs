/*
 * Lets the user build a list of old-to-new account pairs, picked from the Comptes list or imported
 * from a semicolon-separated CSV, and then applies them all to the accounting entries dated
 * between DateStart and DateEnd through the session's treatment service. InitializeAsync fills
 * Comptes with the F_COMPTEG account numbers whose CG_Type is 0, sorted. Add and Import only
 * append to Rows, and Run sends the whole list in one call after the user confirms.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BOSS.App.ViewModels;

public partial class ReaffectationViewModel : ViewModelBase
{
    public override string HelpKey => "reaffectation";

    private readonly SageDatabase _db;
    public ObservableCollection<string> Comptes { get; } = new();
    public ObservableCollection<PairRow> Rows { get; } = new();

    [ObservableProperty] private string _selectedOld = "";
    [ObservableProperty] private string _selectedNew = "";
    [ObservableProperty] private DateTime _dateStart = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _dateEnd = DateTime.Today;

    public ReaffectationViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Réaffectation comptable";
        Subtitle = $"Base {db.Name} • réaffecte CG_Num et CG_NumCont sur la période";
    }

    public override async Task InitializeAsync()
    {
        try
        {
            // Doubles each closing bracket so the schema name cannot end the [..] delimiter early;
            // a null schema becomes an empty name.
            var schema = (_db.Schema ?? "").Replace("]", "]]");
            var dt = await AppSession.Current.Sql.QueryAsync(_db.Name,
                $"SELECT CG_Num AS k FROM [{schema}].F_COMPTEG WHERE CG_Type=0 ORDER BY CG_Num");
            Comptes.Clear();
            foreach (System.Data.DataRow r in dt.Rows) Comptes.Add(r["k"]?.ToString() ?? "");
        }
        catch (Exception ex) { Dialogs.Warn("Chargement des comptes impossible : " + ex.Message, "BOSS"); }
    }

    [RelayCommand]
    private void Add()
    {
        var a = (SelectedOld ?? "").Trim();
        var b = (SelectedNew ?? "").Trim();
        // A pair is kept only when both sides are non-blank after trimming; the two selections are
        // reset either way.
        if (a.Length > 0 && b.Length > 0) Rows.Add(new PairRow { First = a, Second = b });
        SelectedOld = SelectedNew = "";
    }

    [RelayCommand]
    private void Import()
    {
        var f = Dialogs.OpenFile("Fichier CSV (*.csv)|*.csv", "Importer");
        if (f == null) return;
        try
        {
            var lines = File.ReadAllLines(f, System.Text.Encoding.Default);
            // Starts at 1 so the first line is treated as a header; for example "401000;401100"
            // adds that pair, while a line with one field or a blank side is skipped and extra
            // columns are ignored.
            for (int i = 1; i < lines.Length; i++)
            {
                var p = lines[i].Split(';');
                if (p.Length >= 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
                    Rows.Add(new PairRow { First = p[0].Trim(), Second = p[1].Trim() });
            }
        }
        catch (Exception ex) { Dialogs.Warn("Lecture du CSV impossible : " + ex.Message, "BOSS"); }
    }

    [RelayCommand]
    private async Task Run()
    {
        if (Rows.Count == 0) { Dialogs.Info("Ajoutez au moins une réaffectation.", "BOSS"); return; }
        if (!Dialogs.Confirm(
            $"Réaffecter {Rows.Count} compte(s) du {DateStart:dd/MM/yyyy} au {DateEnd:dd/MM/yyyy} ?\n\n" +
            "Cette modification est appliquée directement aux écritures comptables et n'est pas réversible. " +
            "Sauvegardez avant un traitement massif.", "Réaffectation comptable")) return;

        IsBusy = true;
        try
        {
            var pairs = Rows.Select(r => (r.First, r.Second)).ToList();
            var n = await AppSession.Current.Treatment.ReassignAccountsAsync(_db, pairs, DateStart, DateEnd);
            Dialogs.Info($"Réaffectation terminée : {n} écriture(s) modifiée(s).", "Terminé");
            // Rows are cleared only after success, so after an error the list stays for another
            // attempt.
            Rows.Clear();
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message, "BOSS"); }
        finally { IsBusy = false; }
    }
}
