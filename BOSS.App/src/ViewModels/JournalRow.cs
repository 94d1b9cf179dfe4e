using CommunityToolkit.Mvvm.ComponentModel;

namespace BOSS.App.ViewModels;

public partial class JournalRow : ObservableObject
{
    public required string Code { get; init; }
    /// <summary>
    /// Observable so that checkbox bindings and listeners see selection changes; Code is fixed at
    /// creation.
    /// </summary>
    [ObservableProperty] private bool _selected;
}
