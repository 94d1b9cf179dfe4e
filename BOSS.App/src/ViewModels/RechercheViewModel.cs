/*
 * Runs a search for one value over the selected database through the session's search service and
 * exposes the hits and a status line for the view; the subtitle points out % as the wildcard.
 */
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BOSS.App.ViewModels;

public partial class RechercheViewModel : ViewModelBase
{
    public override string HelpKey => "recherche";

    private readonly SageDatabase _db;
    private static AppSession Session => AppSession.Current;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private IReadOnlyList<SearchHit> _results = Array.Empty<SearchHit>();

    public RechercheViewModel(SageDatabase db)
    {
        _db = db;
        Title = "Recherche d'une valeur";
        Subtitle = $"Base {db.Name} • % comme joker";
    }

    [RelayCommand]
    private async Task Search()
    {
        // Blank or whitespace-only text returns without touching results or status.
        if (string.IsNullOrWhiteSpace(SearchText)) return;
        // The previous results are emptied before awaiting, so old hits are not shown beside the
        // in-progress status.
        IsBusy = true; Results = Array.Empty<SearchHit>(); StatusText = "Recherche en cours…";
        try
        {
            var hits = await Session.Search.SearchAsync(_db, SearchText.Trim());
            Results = hits;
            StatusText = $"{Results.Count} occurrence(s) trouvée(s).";
        }
        catch (Exception ex) { StatusText = ""; Dialogs.Error(ex.Message, "BOSS"); }
        finally { IsBusy = false; }
    }
}
