using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BOSS.Core.Licensing;

/// <summary>
/// Résultat de la vérification de nouvelle version.
/// </summary>
public record ResultatVerificationMiseAJour(
    bool DisponibleNouvelleVersion,
    string? VersionServeur,
    string? UrlTelechargement,
    string? Erreur = null);

/// <summary>
/// Vérifie silencieusement si une nouvelle version est disponible sur le serveur BOSS.
/// Lit /version.json, compare la version distante à la version locale.
/// Un timeout court limite la lenteur perçue au démarrage.
/// </summary>
public static class MiseAJourVerificateur
{
    /// <summary>
    /// Interroge le serveur BOSS et retourne le résultat de comparaison.
    /// versionLocale : version installée de l'appelant (ex: Assembly.GetEntryAssembly()?.GetName().Version).
    /// </summary>
    public static async Task<ResultatVerificationMiseAJour> VerifierAsync(
        Version versionLocale,
        string urlBase = "https://licence.example")
    {
        try
        {
            using var gestionnaire = new HttpClientHandler
            {
                CheckCertificateRevocationList = false,
            };
            using var client = new HttpClient(gestionnaire);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            var json = await client.GetStringAsync(
                $"{urlBase.TrimEnd('/')}/version.json", cts.Token);

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("boss", out var bossEl)
                || bossEl.ValueKind != JsonValueKind.Object)
            {
                return new ResultatVerificationMiseAJour(false, null, null);
            }

            string? versionDistanteStr = bossEl.TryGetProperty("version", out var versionEl)
                ? versionEl.GetString()
                : null;
            string? urlDistante = bossEl.TryGetProperty("url", out var urlEl)
                ? urlEl.GetString()
                : null;

            if (versionDistanteStr is null
                || !Version.TryParse(versionDistanteStr, out Version? versionDistante))
            {
                return new ResultatVerificationMiseAJour(false, null, null);
            }

            bool nouvelle = versionDistante > versionLocale;
            return new ResultatVerificationMiseAJour(nouvelle, versionDistanteStr, urlDistante);
        }
        catch (Exception ex)
        {
            return new ResultatVerificationMiseAJour(false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Télécharge un fichier dans %TEMP% et retourne son chemin complet.
    /// Le nom reçoit un suffixe aléatoire pour éviter les collisions.
    /// </summary>
    public static async Task<string> TelechargerAsync(string url, string nomFichier)
    {
        // Nom unique dans %TEMP%
        string nomUnique = Path.GetFileNameWithoutExtension(nomFichier)
            + "_" + Guid.NewGuid().ToString("N")[..8]
            + Path.GetExtension(nomFichier);
        string cheminTemp = Path.Combine(Path.GetTempPath(), nomUnique);

        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        byte[] donnees = await client.GetByteArrayAsync(url);
        await File.WriteAllBytesAsync(cheminTemp, donnees);

        return cheminTemp;
    }
}
