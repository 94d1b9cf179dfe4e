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
        /// edits are then not reported.
        /// </summary>
        private void Database_Changed(object sender, RoutedEventArgs e) => (DataContext as TachesSageViewModel)?.OnDatabaseEdited();
    }
}
