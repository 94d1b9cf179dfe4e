/*
 * Rejects typed text in the Nouveau box that does not match the view model's AllowedChars pattern.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BOSS.App.ViewModels;

namespace BOSS.App.Views
{
    public partial class RenommerView : UserControl
    {
        public RenommerView() { InitializeComponent(); }

        private void Nouveau_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (DataContext is RenommerViewModel vm)
                e.Handled = !vm.AllowedChars.IsMatch(e.Text);
        }
    }
}
