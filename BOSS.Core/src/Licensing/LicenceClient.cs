using System.Net;
using System.Net.Http.Json;

namespace BOSS.Core.Licensing;

/// <summary>
/// Client HTTP du serveur de licences BOSS.
/// Les options sont confirmées par le serveur à chaque connexion.
/// </summary>
public class LicenceClient
{
    private const string ApplicationCode = "BOSS";

    private readonly string _urlBase;
    private readonly HttpClient _http;

    public LicenceClient(string urlBase = "https://licence.example")
    {
        // The trailing slash is trimmed so "{_urlBase}/connexion" never contains a double slash.
        _urlBase = urlBase.TrimEnd('/');
        // Every call is bounded by 15 seconds. A timeout throws instead of returning a status.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Connexion à un compte nominatif BOSS, liée à un poste. Retourne les droits
    /// + l'id de session à conserver pour le signalement de vie périodique.
    /// </summary>
    public async Task<ResultatDeConnexion> ConnexionAsync(string email, string motDePasse)
    {
        // ApplicationCode is sent under that property name and is always "BOSS".
        var reponse = await _http.PostAsJsonAsync(
            $"{_urlBase}/connexion", new { ApplicationCode, Email = email, MotDePasse = motDePasse });

        // 409 = identifiants valides mais une session est déjà active (autre PC)
        if (reponse.StatusCode == HttpStatusCode.Conflict)
            return new ResultatDeConnexion(null, SessionDejaActive: true);

        // Any other failure status looks the same as wrong credentials: Resultat is null and
        // SessionDejaActive is false.
        if (!reponse.IsSuccessStatusCode) return new ResultatDeConnexion(null, false);

        // A JSON "null" body yields a null Resultat even on a success status.
        var resultat = await reponse.Content.ReadFromJsonAsync<ResultatConnexion>();
        return new ResultatDeConnexion(resultat, false);
    }

    /// <summary>
    /// Tentative de connexion : retourne un résultat vide en cas d'échec
    /// (réseau ou identifiants incorrects), jamais d'exception.
    /// </summary>
    public async Task<ResultatDeConnexion> EssayerConnexionAsync(string email, string motDePasse)
    {
        // The catch-all also absorbs timeouts and JSON errors, so callers cannot tell a network
        // failure from bad credentials.
        try { return await ConnexionAsync(email, motDePasse); }
        catch { return new ResultatDeConnexion(null, false); }
    }

    /// <summary>Signale la vie de la session ; le serveur repousse l'expiration de la session.</summary>
    public async Task SignalerVieAsync(string sessionCompteId)
    {
        try { await _http.PostAsJsonAsync($"{_urlBase}/session/signaler-vie", new { SessionCompteId = sessionCompteId }); }
        catch { /* hors-ligne : sans incidence, la fraîcheur arrivera au prochain signalement réussi */ }
    }

    /// <summary>Libère explicitement la session (fermeture normale).</summary>
    public async Task LibererSessionAsync(string sessionCompteId)
    {
        // All errors are swallowed, so releasing the session never throws.
        try { await _http.PostAsJsonAsync($"{_urlBase}/session/liberer", new { SessionCompteId = sessionCompteId }); }
        catch { }
    }
}

/// <summary>Résultat d'une connexion nominative : les droits, ou l'indication de session déjà active.</summary>
public sealed record ResultatDeConnexion(
    ResultatConnexion? Resultat,
    bool SessionDejaActive);
