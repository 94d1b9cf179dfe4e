using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView() => InitializeComponent();
}
