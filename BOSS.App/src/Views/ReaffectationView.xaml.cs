using System.Windows.Controls;

namespace BOSS.App.Views;

/// <summary>
/// Logique d'interaction pour ReaffectationView.xaml
/// </summary>
public partial class ReaffectationView : UserControl
{
    public ReaffectationView()
    {
        InitializeComponent();
    }
}
