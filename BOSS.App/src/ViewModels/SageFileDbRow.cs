/*
 * Describes one database row: values fixed at creation, plus selection, new-name and type-label
 * fields whose generated properties notify the view when changed.
 */
using BOSS.Core.Models;

namespace BOSS.App.ViewModels;

public sealed partial class SageFileDbRow : ObservableObject
{
    public required string Name { get; init; }
    public string AutoClose { get; init; } = "";
    public string Owner { get; init; } = "";
    public required SageDatabase Db { get; init; }
    /// <summary>
    /// The only plain property settable after creation, so it can be filled in later.
    /// </summary>
    public SageClassification? Classification { get; set; }

    public string LogicalDataName { get; init; } = "";
    public string LogicalLogName { get; init; } = "";

    public string RecoveryModelLabel { get; init; } = "";

    [ObservableProperty] private bool _selected;
    [ObservableProperty] private string _newName = "";
    /// <summary>
    /// Shows an ellipsis until TypeLabel is set.
    /// </summary>
    [ObservableProperty] private string _typeLabel = "…";
}
