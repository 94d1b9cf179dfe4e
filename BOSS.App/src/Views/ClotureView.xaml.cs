using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class ClotureView : UserControl
{
    public ClotureView() => InitializeComponent();
}
