using System.Windows.Controls;
using BOSS.App.ViewModels;

namespace BOSS.App.Views
{
    public partial class RenommerAnalytiqueView : UserControl { public RenommerAnalytiqueView() { InitializeComponent(); } }
}
