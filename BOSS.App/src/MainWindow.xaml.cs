using System.Windows;

namespace BOSS.App;

/// <summary>Fenêtre principale : sélecteur de base, menus et écran courant (MainViewModel).</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
