using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class PlanificationView : UserControl
{
    public PlanificationView() => InitializeComponent();
}
