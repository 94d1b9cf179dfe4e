using System.Net;
using System.Net.Sockets;
using System.Text;
using BOSS.Core.Licensing;

namespace BOSS.Core.Tests;

public class MiseAJourTests
{
    /// <summary>Serves one answer per request on a loopback port, for the update check.</summary>
    private static (string Url, HttpListener Listener) Serve(string json)
    {
        // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(json);
                // Only /version.json answers 200. Any other path gets 404 with the same body, so
                // the checker must use that exact path.
                ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/version.json" ? 200 : 404;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return (url, listener);
    }

    [Fact]
    public async Task VerifierAsync_compares_the_served_version_with_the_local_one()
    {
        var (url, listener) = Serve("""{ "boss": { "version": "4.2.0", "url": "https://exemple/boss.msi" } }""");
        using (listener)
        {
            var newer = await MiseAJourVerificateur.VerifierAsync(new Version(4, 1, 9), url);
            Assert.Equal(new ResultatVerificationMiseAJour(true, "4.2.0", "https://exemple/boss.msi"), newer);

            var same = await MiseAJourVerificateur.VerifierAsync(new Version(4, 2, 0), url);
            Assert.False(same.DisponibleNouvelleVersion);
        }
    }

    [Fact]
    public async Task VerifierAsync_reports_nothing_for_bad_content_and_the_error_when_unreachable()
    {
        // The JSON has no "boss" entry, so the check must give (false, null, null) with no error
        // rather than fail.
        var (url, listener) = Serve("""{ "autre": { "version": "9.0" } }""");
        using (listener)
            Assert.Equal(new ResultatVerificationMiseAJour(false, null, null), await MiseAJourVerificateur.VerifierAsync(new Version(1, 0), url));

        // The listener was disposed when the using block ended, so nothing answers now. The check
        // must return an error instead of throwing.
        var down = await MiseAJourVerificateur.VerifierAsync(new Version(1, 0), url);
        Assert.False(down.DisponibleNouvelleVersion);
        Assert.NotNull(down.Erreur);
    }
}
