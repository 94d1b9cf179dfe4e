/*
 * Observable filter entry whose Include flag starts true and whose Label shows Name with Active
 * and Total counts.
 */
using BOSS.App.Actions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BOSS.App.ViewModels;

public partial class AppFilter : ObservableObject
{
    public required string Module { get; init; }
    public required string Name { get; init; }

    [ObservableProperty] private bool _available;
    [ObservableProperty] private bool _include = true;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Label))] private int _total;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Label))] private int _active;

    /// <summary>
    /// With Active 3 and Total 5 this reads "Name (3/5)", and changing either count raises Label
    /// again.
    /// </summary>
    public string Label => $"{Name} ({Active}/{Total})";
}
