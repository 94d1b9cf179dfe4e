/*
 * Pairs an old and a new string, both starting empty, as change-notifying generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BOSS.App.ViewModels;

public partial class RenameRowVM : ObservableObject
{
    [ObservableProperty] private string _old = "";
    [ObservableProperty] private string _new = "";
}
