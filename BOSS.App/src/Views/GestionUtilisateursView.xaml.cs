using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class GestionUtilisateursView : UserControl
{
    public GestionUtilisateursView() => InitializeComponent();
}
