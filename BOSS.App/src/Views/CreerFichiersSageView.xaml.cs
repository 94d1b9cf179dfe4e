using System.Windows.Controls;

namespace BOSS.App.Views;

public partial class CreerFichiersSageView : UserControl
{
    public CreerFichiersSageView() => InitializeComponent();
}
