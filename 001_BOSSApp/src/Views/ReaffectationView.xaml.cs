using System.Windows.Controls;

namespace BOSS.App.Views;

/// <summary>
/// Logique d'interaction pour ReaffectationView.xaml
/// </summary>
public partial class ReaffectationView : UserControl
{
    public ReaffectationView()
    {
        // InitializeComponent loads the XAML layout; without it the view renders empty.
        InitializeComponent();
    }
}
