using System.Windows;
using BOSS.App.Infrastructure;
using BOSS.Core.Services;

namespace BOSS.App.Views;

/// <summary>
/// Connexion au serveur SQL : instances détectées, authentification, mode SPC. Sur un bureau à
/// distance SPC, la configuration du site peut être reprise ; elle l'est d'office à la toute
/// première configuration.
/// </summary>
public partial class ParametresWindow : Window
{
    private static AppSettings Settings => AppSession.Current.Settings;

    public ParametresWindow()
    {
        InitializeComponent();
        var s = Settings;
        cboServer.ItemsSource = SqlServerDiscovery.GetLocalInstances();
        cboServer.Text = s.Server;
        rbSql.IsChecked = s.SqlAuthentication;
        rbWindows.IsChecked = !s.SqlAuthentication;
        txtUser.Text = s.UserId;
        txtPassword.Password = AppSession.Current.Config.Password;
        chkSpc.IsChecked = s.Spc;
        txtSpcDatabase.Text = s.SpcDatabase;
        btnSite.Visibility = SpcSiteInfo.IsSpcMachine ? Visibility.Visible : Visibility.Collapsed;
        if (SpcSiteInfo.IsSpcMachine && string.IsNullOrWhiteSpace(s.Server)) ReprendreSite();
        Auth_Changed(this, new RoutedEventArgs());
    }

    private void ReprendreSite()
    {
        cboServer.Text = SpcSiteInfo.AzureServer ?? cboServer.Text;
        txtSpcDatabase.Text = SpcSiteInfo.AzureDatabase ?? txtSpcDatabase.Text;
        chkSpc.IsChecked = true;
        rbSql.IsChecked = true;
    }

    private void Site_Click(object sender, RoutedEventArgs e) => ReprendreSite();

    private void Auth_Changed(object sender, RoutedEventArgs e)
    {
        if (pnlSql != null) pnlSql.IsEnabled = rbSql.IsChecked == true;
    }

    private void Rafraichir_Click(object sender, RoutedEventArgs e) =>
        cboServer.ItemsSource = SqlServerDiscovery.GetLocalInstances();

    private async void Reseau_Click(object sender, RoutedEventArgs e)
    {
        var text = cboServer.Text;
        IsEnabled = false;
        try { cboServer.ItemsSource = await SqlServerDiscovery.GetServersAsync(includeNetwork: true); }
        finally { IsEnabled = true; cboServer.Text = text; }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        bool sql = rbSql.IsChecked == true;
        Settings.ApplyConnection(cboServer.Text.Trim(), sql, sql ? txtUser.Text.Trim() : "", sql ? txtPassword.Password : "",
            chkSpc.IsChecked == true, txtSpcDatabase.Text.Trim());
        Settings.Save();
        DialogResult = true;
    }
}
