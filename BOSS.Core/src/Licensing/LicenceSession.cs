namespace BOSS.Core.Licensing;

/// <summary>
/// Session de licence du processus : les droits confirmés par le serveur à la connexion, et le
/// signalement de vie périodique qui maintient la session ouverte côté serveur.
/// </summary>
public sealed class LicenceSession
{
    public static LicenceSession Current { get; } = new();

    /// <summary>Période du signalement de vie.</summary>
    private static readonly TimeSpan PeriodeSignal = TimeSpan.FromMinutes(5);

    private ResultatConnexion? _resultat;
    private LicenceClient? _client;
    private Timer? _signal;

    private LicenceSession()
    {
    }

    /// <summary>Retient les droits d'une connexion réussie.</summary>
    public void Definir(ResultatConnexion resultat) => _resultat = resultat;

    /// <summary>
    /// Signale périodiquement la vie de la session enregistrée ; sans id de session (compte non
    /// nominatif), il n'y a rien à signaler.
    /// </summary>
    public void DemarrerSignalDeVie(LicenceClient client)
    {
        _signal?.Dispose();
        _signal = null;
        _client = client;
        if (_resultat?.SessionCompteId is not { Length: > 0 } id) return;
        _signal = new Timer(_ => _ = client.SignalerVieAsync(id), null, PeriodeSignal, PeriodeSignal);
    }

    /// <summary>Fermeture normale : le signalement s'arrête et la session est libérée sur le serveur.</summary>
    public async Task LibererAsync()
    {
        _signal?.Dispose();
        _signal = null;
        if (_client is { } client && _resultat?.SessionCompteId is { Length: > 0 } id)
            await client.LibererSessionAsync(id);
    }

    /// <summary>Faux tant qu'aucune connexion n'a défini de droits.</summary>
    public bool APermission(string optionCode) => _resultat?.APermission(optionCode) == true;
}
