using System.Windows;
using System.Windows.Controls;
using BOSS.App.ViewModels;

namespace BOSS.App.Views
{
    public partial class TachesSageView : UserControl
    {
        public TachesSageView() { InitializeComponent(); }

        /// <summary>
        /// A DataContext other than TachesSageViewModel makes this a silent no-op, so database
        /// edits are then not reported. A base picked in the list is raised before the ComboBox
        /// text follows, so the picked one is handed over first.
        /// </summary>
        private void Database_Changed(object sender, RoutedEventArgs e)
        {
            if (DataContext is not TachesSageViewModel vm) return;
            if (e is SelectionChangedEventArgs { AddedItems.Count: > 0 } s && s.AddedItems[0] is string picked) vm.Database = picked;
            vm.OnDatabaseEdited();
        }
    }
}
