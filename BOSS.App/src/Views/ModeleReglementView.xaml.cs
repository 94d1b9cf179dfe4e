using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class ModeleReglementView : UserControl
{
    public ModeleReglementView() => InitializeComponent();
}
