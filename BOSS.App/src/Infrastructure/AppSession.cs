/*
 * Holds one process-wide instance that turns the persisted settings into a connection
 * configuration, a SQL executor and a set of services all built over that one executor. It also
 * holds the selected base, the classification and the mode flags that views bind to. BuildServices
 * must run after Settings is set, since it reads Config from it, and ReloadSettings keeps that
 * order. Code that kept an earlier service reference still holds the old instance after a rebuild.
 */
using BOSS.Core.Data;
using BOSS.Core.Models;
using BOSS.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BOSS.App.Infrastructure;

/// <summary>
/// Contexte applicatif partagé : connexion, base et classification sélectionnées.
/// Singleton volontairement centralisé pour les fonctions d'administration.
/// </summary>
public sealed partial class AppSession : ObservableObject
{
    /// <summary>
    /// Built on first use of the type. The Settings initializer runs before the private constructor
    /// body, so BuildServices already finds loaded settings.
    /// </summary>
    public static AppSession Current { get; } = new();

    public ConnectionConfig Config { get; private set; } = new();
    public SqlExecutor Sql { get; private set; } = null!;
    public SageServer Server { get; private set; } = null!;
    public BackupService Backup { get; private set; } = null!;
    public RestoreService Restore { get; private set; } = null!;
    public SageFileService SageFiles { get; private set; } = null!;
    public RenameService Rename { get; private set; } = null!;
    public TreatmentService Treatment { get; private set; } = null!;
    public UserSessionService UserSessions { get; private set; } = null!;
    public UserAdminService UserAdmin { get; private set; } = null!;
    public MaintenanceService Maintenance { get; private set; } = null!;
    public LockService Locks { get; private set; } = null!;
    public AnalyticSectionService Analytics { get; private set; } = null!;
    public SearchService Search { get; private set; } = null!;

    public AppSettings Settings { get; private set; } = AppSettings.Load();

    /// <summary>
    /// The toolkit generates public SelectedDatabase, SelectedClassification, IsAdmin, IsRenameMode
    /// and IsConnected properties that raise change notifications, hence the partial class.
    /// </summary>
    [ObservableProperty] private SageDatabase? _selectedDatabase;
    [ObservableProperty] private SageClassification? _selectedClassification;
    [ObservableProperty] private bool _isAdmin;
    [ObservableProperty] private bool _isRenameMode;
    [ObservableProperty] private bool _isConnected;

    public bool IsSysAdmin { get; private set; }

    private AppSession() => BuildServices();

    public void BuildServices()
    {
        Config = Settings.ToConnectionConfig();
        Sql = new SqlExecutor(new ConnectionStringFactory(Config));
        Server = new SageServer(Sql);
        Maintenance = new MaintenanceService(Sql);
        // Maintenance is created first because the backup service is given that instance.
        Backup = new BackupService(Sql, Maintenance);
        Restore = new RestoreService(Sql);
        SageFiles = new SageFileService(Sql);
        Rename = new RenameService(Sql);
        Treatment = new TreatmentService(Sql);
        UserSessions = new UserSessionService(Sql);
        UserAdmin = new UserAdminService(Sql);
        Locks = new LockService(Sql);
        Analytics = new AnalyticSectionService(Sql);
        Search = new SearchService(Sql);
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Cleared first so an incomplete configuration, a failed connection or a cancellation
        // leaves the session marked disconnected.
        IsConnected = false;
        if (!Config.IsComplete)
            return;
        await Server.ConnectAsync(ct).ConfigureAwait(false);
        // With ConfigureAwait(false), these assignments may run off the UI thread.
        IsSysAdmin = await Server.IsSysAdminAsync(ct).ConfigureAwait(false);
        IsConnected = true;
    }

    public void ReloadSettings()
    {
        Settings = AppSettings.Load();
        BuildServices();
    }

    public bool IsSpc => Config.Spc;
}
