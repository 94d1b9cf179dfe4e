using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class DeconnecterUserView : UserControl
{
    public DeconnecterUserView() => InitializeComponent();
}
