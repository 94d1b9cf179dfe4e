/*
 * Lets the user pick an analytic plan, collect section codes typed in or imported from a CSV file,
 * and put those sections to sleep or wake them in one call. InitializeAsync loads the plans and
 * selects the first one; that selection fires the generated change hook, which loads the plan's
 * section codes into Keys as suggestions. Add and Import fill References without duplicates, and
 * Sleep or Wake send that list with the selected plan number to the analytics service, clearing it
 * only once the call succeeds.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BOSS.Core.Models;
using BOSS.App.Infrastructure;

namespace BOSS.App.ViewModels;

/// <summary>Mise en sommeil des sections d'un plan analytique.</summary>
public partial class SommeilAnalytiqueViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;
    private readonly SageDatabase _db;
    public override string HelpKey => "sommeilanalytique";

    public ObservableCollection<AnalyticPlan> Plans { get; } = new();
    public ObservableCollection<string> References { get; } = new();

    [ObservableProperty] private IReadOnlyList<string> _keys = Array.Empty<string>();

    [ObservableProperty]
    private AnalyticPlan? _selectedPlan;

    [ObservableProperty] private string _selectedRef = "";

    public SommeilAnalytiqueViewModel(SageDatabase db)
    {
        _db = db; Title = "Mise en sommeil — Sections analytiques"; Subtitle = $"Base {db.Name} • mise en sommeil / réveil par plan";
    }

    public override async Task InitializeAsync()
    {
        try
        {
            Plans.Clear(); foreach (var p in await Session.Analytics.ListPlansAsync(_db)) Plans.Add(p);
            SelectedPlan = Plans.FirstOrDefault();
        }
        catch (Exception ex) { Dialogs.Warn("Chargement des plans impossible : " + ex.Message); }
    }

    /// <summary>
    /// The task is not awaited: setting SelectedPlan returns before the sections arrive, and
    /// LoadSectionsAsync handles its own errors so none escape unobserved.
    /// </summary>
    partial void OnSelectedPlanChanged(AnalyticPlan? value) => LoadSectionsAsync();

    private async Task LoadSectionsAsync()
    {
        if (SelectedPlan == null) { Keys = Array.Empty<string>(); return; }
        // A plan chosen meanwhile has its own load, whose sections stand.
        var plan = SelectedPlan;
        try
        {
            var secs = await Session.Analytics.ListSectionsAsync(_db, plan.Number);
            if (plan == SelectedPlan) Keys = secs.Select(s => s.Code).ToList();
        }
        catch (Exception ex) { if (plan == SelectedPlan) Keys = Array.Empty<string>(); Dialogs.Warn("Chargement des sections impossible : " + ex.Message); }
    }

    /// <summary>
    /// Input is trimmed, blanks are ignored and exact duplicates skipped; the check is
    /// case-sensitive, so "a01" is still added after "A01". The input is cleared either way.
    /// </summary>
    [RelayCommand] private void Add() { var k = (SelectedRef ?? "").Trim(); if (k.Length > 0 && !References.Contains(k)) References.Add(k); SelectedRef = ""; }

    [RelayCommand]
    private void Import()
    {
        var f = Dialogs.OpenFile("Fichier CSV (*.csv)|*.csv", "Importer une liste"); if (f == null) return;
        try
        {
            var lines = File.ReadAllLines(f, System.Text.Encoding.Default);
            // Starts at 1 to skip the header row; only the first semicolon-separated cell is kept,
            // so "S100;Libellé" yields "S100".
            for (int i = 1; i < lines.Length; i++)
            {
                var c = lines[i].Split(';')[0].Trim();
                if (c.Length > 0 && !References.Contains(c)) References.Add(c);
            }
        }
        catch (Exception ex) { Dialogs.Warn("Lecture du CSV impossible : " + ex.Message); }
    }

    [RelayCommand] private Task Sleep() => ApplyAsync(true);
    [RelayCommand] private Task Wake() => ApplyAsync(false);

    private async Task ApplyAsync(bool asleep)
    {
        if (SelectedPlan == null) { Dialogs.Info("Choisissez d'abord un plan analytique."); return; }
        if (References.Count == 0) { Dialogs.Info("Ajoutez au moins une section."); return; }
        IsBusy = true;
        try
        {
            // A copy of the list is sent and n is the count the service reports; on failure
            // References is left intact so the user can retry.
            var n = await Session.Analytics.SetSommeilAsync(_db, SelectedPlan.Number, References.ToList(), asleep);
            Dialogs.Info($"{(asleep ? "Mise en sommeil" : "Réveil")} : {n} section(s) modifiée(s).", "Terminé");
            References.Clear();
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
    }
}
