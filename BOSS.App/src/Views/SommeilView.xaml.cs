using System.Windows.Controls;

namespace BOSS.App.Views
{
    public partial class SommeilView : UserControl { public SommeilView() { InitializeComponent(); } }
}
