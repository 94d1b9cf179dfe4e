using System.Windows.Controls;

namespace BOSS.App.Views;

/// <summary>
/// Logique d'interaction pour RechercheView.xaml
/// </summary>
public partial class RechercheView : UserControl
{
    public RechercheView()
    {
        InitializeComponent();
    }
}
