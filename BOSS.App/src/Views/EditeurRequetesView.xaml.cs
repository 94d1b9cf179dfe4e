using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class EditeurRequetesView : UserControl
{
    public EditeurRequetesView() => InitializeComponent();
}
