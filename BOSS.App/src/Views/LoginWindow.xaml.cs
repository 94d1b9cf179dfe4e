using System.Windows;
using BOSS.App.Infrastructure;
using BOSS.Core.Licensing;

namespace BOSS.App.Views;

/// <summary>
/// Connexion au serveur de licences. Une connexion réussie mémorise les identifiants
/// (<see cref="LicenceSettings"/>) et expose les droits dans <see cref="Resultat"/>.
/// </summary>
public partial class LoginWindow : Window
{
    public ResultatConnexion? Resultat { get; private set; }

    public LoginWindow(string? email, string? motDePasse)
    {
        InitializeComponent();
        var reglages = LicenceSettings.Load();
        txtEmail.Text = email ?? "";
        txtPassword.Password = motDePasse ?? "";
        chkEmpreinte.IsChecked = reglages.EmpreinteActivee;
        Loaded += (_, _) => { if (txtEmail.Text.Length == 0) txtEmail.Focus(); else txtPassword.Focus(); };
    }

    public void AfficherErreurInitiale(string message) => AfficherErreur(message);

    private void AfficherErreur(string message)
    {
        lblErreur.Text = message;
        lblErreur.Visibility = Visibility.Visible;
    }

    private async void Connexion_Click(object sender, RoutedEventArgs e)
    {
        string email = txtEmail.Text.Trim();
        string motDePasse = txtPassword.Password;
        if (email.Length == 0 || motDePasse.Length == 0)
        {
            AfficherErreur("Saisissez l'adresse e-mail et le mot de passe.");
            return;
        }
        btnConnexion.IsEnabled = false;
        try
        {
            ResultatDeConnexion essai;
            try { essai = await new LicenceClient(LicenceGate.UrlServeur).ConnexionAsync(email, motDePasse); }
            catch (Exception ex)
            {
                AfficherErreur("Serveur de licences injoignable : " + ex.Message);
                return;
            }
            if (essai.SessionDejaActive)
            {
                AfficherErreur("Une session est déjà active pour ce compte sur un autre poste.");
                return;
            }
            if (essai.Resultat is null)
            {
                AfficherErreur("Adresse e-mail ou mot de passe incorrect.");
                return;
            }
            var reglages = LicenceSettings.Load();
            reglages.Definir(email, motDePasse);
            reglages.EmpreinteActivee = chkEmpreinte.IsChecked == true;
            reglages.Save();
            Resultat = essai.Resultat;
            DialogResult = true;
        }
        finally { btnConnexion.IsEnabled = true; }
    }
}
