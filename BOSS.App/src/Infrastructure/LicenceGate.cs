using BOSS.App.Views;
using BOSS.Core.Licensing;
using System.Windows;

namespace BOSS.App.Infrastructure;

/// <summary>Porte de licence : vérification au démarrage, reconnexion transparente
/// avec les identifiants mémorisés, fenêtre de connexion en repli.</summary>
public static class LicenceGate
{
    /// <summary>Adresse du serveur de licences.</summary>
    internal const string UrlServeur = "https://licence.cymedor.example";

    /// <summary>
    /// Assure qu'une session de licence valide existe avant d'ouvrir l'application.
    /// Retourne false si l'utilisateur renonce à se connecter, ou si la connexion
    /// automatique échoue en mode non interactif.
    /// </summary>
    public static async Task<bool> EnsureAsync(bool interactive)
    {
        // The client is recreated on each call; the same instance is handed to the heartbeat of
        // the session.
        var reglages = LicenceSettings.Load();
        var client = new LicenceClient(UrlServeur);

        if (reglages.EstRenseigne)
        {
            // A locked licence skips the automatic login even when credentials are stored.
            if (reglages.Verrouille)
            {
                // Licence verrouillée : seule une reconnexion interactive la
                // déverrouille. Le mot de passe mémorisé n'est reproposé que si
                // l'utilisateur l'a permis.
                if (!interactive) return false;
                // The stored password is prefilled only when EmpreinteActivee is true; otherwise
                // the user must type it again.
                var motDePasse = reglages.EmpreinteActivee ? reglages.MotDePasseEnClair : null;
                var rejeu = new LoginWindow(reglages.Email, motDePasse);
                if (rejeu.ShowDialog() == true && rejeu.Resultat != null)
                {
                    // The lock is lifted and saved only after a successful interactive login, on
                    // what the dialog has just saved.
                    var saisis = LicenceSettings.Load();
                    saisis.Verrouille = false;
                    saisis.Save();
                    LicenceSession.Current.Definir(rejeu.Resultat);
                    LicenceSession.Current.DemarrerSignalDeVie(client);
                    return true;
                }
                return false;
            }

            // A failed automatic attempt leaves the stored credentials and the lock flag
            // unchanged.
            var essai = await client.EssayerConnexionAsync(reglages.Email, reglages.MotDePasseEnClair);
            if (essai.Resultat != null)
            {
                LicenceSession.Current.Definir(essai.Resultat);
                LicenceSession.Current.DemarrerSignalDeVie(client);
                return true;
            }

            // Échec de la connexion automatique. En mode non interactif le
            // démarrage s'arrête là — on ne touche pas aux identifiants mémorisés.
            if (!interactive) return false;
        }
        else if (!interactive)
        {
            // Aucun identifiant mémorisé et aucune saisie possible.
            return false;
        }

        // Boîte de connexion (saisie initiale, ou reprise après un échec du rejeu).
        var connexion = new LoginWindow(reglages.EstRenseigne ? reglages.Email : null, null);
        // The message is shown only when the dialog appears because stored credentials failed; a
        // first login has none.
        if (reglages.EstRenseigne)
            connexion.AfficherErreurInitiale("Vos identifiants mémorisés ne sont plus valides — reconnectez-vous.");

        if (connexion.ShowDialog() == true && connexion.Resultat != null)
        {
            LicenceSession.Current.Definir(connexion.Resultat);
            LicenceSession.Current.DemarrerSignalDeVie(client);
            return true;
        }

        return false;
    }
}
