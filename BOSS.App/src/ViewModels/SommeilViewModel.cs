/*
 * Generic sleep/wake screen whose table and key column come from a SommeilDefinition.
 * InitializeAsync reads every key value once into _allKeys; from then on each change of
 * SelectedRef re-filters that cache by prefix into Keys, capped at MaxKeys suggestions. Add and
 * Import build References without duplicates, and Sleep or Wake pass the list to the treatment
 * service, clearing it only after success.
 */
using System.Collections.ObjectModel;
using System.Data;
using Microsoft.Data.SqlClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BOSS.Core.Models;
using BOSS.Core.Services;
using BOSS.App.Infrastructure;

namespace BOSS.App.ViewModels;

/// <summary>Mise en sommeil générique (recherche dans le champ source, suggestions + filtre).</summary>
public partial class SommeilViewModel : ViewModelBase
{
    private readonly SageDatabase _db;
    private readonly SommeilDefinition _def;
    public override string HelpKey => "sommeil";
    private IReadOnlyList<string> _allKeys = Array.Empty<string>();
    /// <summary>
    /// Upper bound on suggestions shown, so a large table does not flood the list.
    /// </summary>
    private const int MaxKeys = 200;

    [ObservableProperty] private IReadOnlyList<string> _keys = Array.Empty<string>();
    public ObservableCollection<string> References { get; } = new();
    [ObservableProperty]
    private string _selectedRef = "";

    public SommeilViewModel(SageDatabase db, SommeilDefinition def)
    {
        _db = db; _def = def;
        Title = "Mise en sommeil — " + def.Label;
        Subtitle = $"Base {db.Name} • mise en sommeil / réveil en une passe";
    }

    public override async Task InitializeAsync()
    {
        try
        {
            // The key is aliased "k" so reading the rows does not depend on the definition's
            // column name; rows arrive sorted by key.
            var dt = await AppSession.Current.Sql.QueryAsync(_db.Name, $"SELECT {_def.KeyColumn} AS k FROM [{_db.Schema}].{_def.TableName} ORDER BY {_def.KeyColumn}");
            _allKeys = dt.Rows.Cast<DataRow>().Select(r => r["k"]?.ToString() ?? "").ToList();
            // Re-applies whatever text was typed before the load finished.
            ApplyKeyFilter(SelectedRef);
        }
        catch (Exception ex) { Dialogs.Warn("Chargement impossible : " + ex.Message); }
    }

    partial void OnSelectedRefChanged(string value) => ApplyKeyFilter(value);

    private void ApplyKeyFilter(string? text)
    {
        var t = (text ?? "").Trim();
        // Empty text keeps the first keys in query order; otherwise matching is a case-insensitive
        // prefix test, so "ab" matches "ABC01" but not "XAB".
        IEnumerable<string> q = t.Length == 0
            ? _allKeys
            : _allKeys.Where(k => k.StartsWith(t, StringComparison.OrdinalIgnoreCase));
        Keys = q.Take(MaxKeys).ToList();
    }

    /// <summary>
    /// Clearing SelectedRef triggers OnSelectedRefChanged, which resets the suggestions to the
    /// unfiltered first MaxKeys keys.
    /// </summary>
    [RelayCommand] private void Add() { var k = (SelectedRef ?? "").Trim(); if (k.Length > 0 && !References.Contains(k)) References.Add(k); SelectedRef = ""; }

    [RelayCommand]
    private void Import()
    {
        var f = Dialogs.OpenFile("Fichier CSV (*.csv)|*.csv", "Importer une liste"); if (f == null) return;
        try
        {
            var lines = File.ReadAllLines(f, System.Text.Encoding.Default);
            // Index 0 is the header row; only the first semicolon-separated cell of each later
            // line is used.
            for (int i = 1; i < lines.Length; i++)
            {
                var cells = lines[i].Split(';');
                var k = cells[0].Trim();
                if (k.Length > 0 && !References.Contains(k)) References.Add(k);
            }
        }
        catch (Exception ex) { Dialogs.Warn("Lecture du CSV impossible : " + ex.Message); }
    }

    [RelayCommand] private Task Sleep() => ApplyAsync(true);
    [RelayCommand] private Task Wake() => ApplyAsync(false);

    private async Task ApplyAsync(bool asleep)
    {
        if (References.Count == 0) { Dialogs.Info("Ajoutez au moins un élément."); return; }
        IsBusy = true;
        try
        {
            // The list is copied, so edits to References during the call do not reach the service;
            // n is the reported row count.
            var n = await AppSession.Current.Treatment.SetSommeilAsync(_db, _def, References.ToList(), asleep);
            Dialogs.Info($"{(asleep ? "Mise en sommeil" : "Réveil")} : {n} ligne(s) modifiée(s).", "Terminé");
            References.Clear();
        }
        catch (Exception ex) { Dialogs.Error("Erreur : " + ex.Message); }
        finally { IsBusy = false; }
    }
}
