using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class MigrerRaccourcisView : UserControl
{
    public MigrerRaccourcisView() => InitializeComponent();
}
