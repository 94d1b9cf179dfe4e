using System.Windows.Controls;
using BOSS.App.ViewModels;

namespace BOSS.App.Views
{
    public partial class RestaurationsView : UserControl { public RestaurationsView() { InitializeComponent(); } }
}
