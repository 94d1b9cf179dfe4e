using System.Windows;
using System.Windows.Media;
using BOSS.App.Infrastructure;
using BOSS.App.ViewModels;
using BOSS.Core.Licensing;
using BOSS.Core.Services;

namespace BOSS.App;

/// <summary>
/// Démarrage : la licence d'abord, puis la fenêtre principale ; ou, avec un argument, un mode sans
/// interface (-plan:"&lt;plan&gt;", -sauvegarde, -batchsage:"&lt;tâche&gt;") qui rend un code de sortie.
/// L'argument -recette enchaîne les écrans après l'ouverture.
/// </summary>
public partial class App : Application
{
    private const string PlanArg = "-plan:";
    private const string SauvegardeArg = "-sauvegarde";
    private const string BatchSageArg = "-batchsage:";
    private const string RecetteArg = "-recette";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string? arg = e.Args.FirstOrDefault();
        if (arg != null && (arg.StartsWith(PlanArg, StringComparison.OrdinalIgnoreCase)
                            || arg.Equals(SauvegardeArg, StringComparison.OrdinalIgnoreCase)
                            || arg.StartsWith(BatchSageArg, StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await RunCommandLineAsync(arg));
            return;
        }

        if (!await LicenceGate.EnsureAsync(true))
        {
            Shutdown();
            return;
        }
        ApplyColors(AppSession.Current.Settings);
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        await vm.StartAsync();
        if (string.Equals(arg, RecetteArg, StringComparison.OrdinalIgnoreCase))
            await vm.SmokeNavigateAsync();
    }

    /// <summary>La session de licence est libérée à la fermeture, pour qu'un autre poste puisse l'ouvrir.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Task.Run(() => LicenceSession.Current.LibererAsync()).Wait(TimeSpan.FromSeconds(5));
        base.OnExit(e);
    }

    /// <summary>Modes sans interface ; 0 = réussite.</summary>
    private static async Task<int> RunCommandLineAsync(string arg)
    {
        if (!await LicenceGate.EnsureAsync(false)) return 2;
        bool batchSage = arg.StartsWith(BatchSageArg, StringComparison.OrdinalIgnoreCase);
        // Chaque mode demande l'option de licence de son menu.
        if (!LicenceSession.Current.APermission(batchSage ? "TACHES_SAGE" : "PLANIFICATION_SAUVEGARDES")) return 2;
        if (batchSage)
            return await RunBatchSageAsync(arg[BatchSageArg.Length..].Trim('"'));
        try
        {
            var session = AppSession.Current;
            await session.ConnectAsync();
            if (!session.IsConnected) return 1;
            var runner = new PlanRunner(session.Server, session.Backup, session.Maintenance);
            if (arg.StartsWith(PlanArg, StringComparison.OrdinalIgnoreCase))
                return await runner.RunByNameAsync(arg[PlanArg.Length..].Trim('"')) ? 0 : 1;
            else
                await runner.RunAllAsync(PlanStore.Load());
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>Rejoue une tâche Sage enregistrée ; le résultat est ajouté à sagebatchs.log.</summary>
    private static async Task<int> RunBatchSageAsync(string name)
    {
        var batch = SageBatchStore.Find(name);
        var result = batch is null ? null : await new SageBatchRunner().RunAsync(batch);
        string outcome = result is null ? "tâche introuvable"
            : result.Succeeded ? "réussite"
            : $"échec (code {result.ExitCode?.ToString() ?? "—"}){(result.Error is null ? "" : " : " + result.Error)}";
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "sagebatchs.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — « {name} » : {outcome}{Environment.NewLine}");
        }
        catch { /* journal inaccessible : le code de sortie reste significatif */ }
        return result?.Succeeded == true ? 0 : 1;
    }

    /// <summary>Couleurs personnalisées de l'interface (valeurs par défaut de App.xaml sinon).</summary>
    public static void ApplyColors(AppSettings settings)
    {
        void Set(string key, string? color)
        {
            if (string.IsNullOrWhiteSpace(color)) return;
            try { Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
            catch { /* couleur illisible : celle par défaut reste */ }
        }
        Set("PrimaryBrush", settings.PrimaryColor);
        Set("AccentBrush", settings.AccentColor);
    }
}
