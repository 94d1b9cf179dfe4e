using System.Windows;

namespace BOSS.App.Views;

/// <summary>Saisie d'un compte et de son mot de passe.</summary>
public partial class CredentialsWindow : Window
{
    public CredentialsWindow(string? defaultUser)
    {
        InitializeComponent();
        txtUser.Text = defaultUser ?? "";
        Loaded += (_, _) => txtPassword.Focus();
    }

    public string User => txtUser.Text.Trim();
    public string Password => txtPassword.Password;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
