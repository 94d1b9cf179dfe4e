using System.Windows.Controls;
using BOSS.App.ViewModels;

namespace BOSS.App.Views
{
    public partial class VerrousView : UserControl { public VerrousView() { InitializeComponent(); } }
}
