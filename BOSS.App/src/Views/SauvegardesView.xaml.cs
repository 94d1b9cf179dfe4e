/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace BOSS.App.Views
{
    public partial class SauvegardesView : UserControl
    {
        public SauvegardesView()
        {
            InitializeComponent();
        }
    }
}
