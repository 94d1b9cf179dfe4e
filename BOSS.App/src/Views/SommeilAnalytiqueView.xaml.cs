using System.Windows.Controls;

namespace BOSS.App.Views
{
    public partial class SommeilAnalytiqueView : UserControl { public SommeilAnalytiqueView() { InitializeComponent(); } }
}
