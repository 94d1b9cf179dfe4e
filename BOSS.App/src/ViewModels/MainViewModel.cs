using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels;

/// <summary>ViewModel principal : connexion, sélection de base, module courant, menus.</summary>
public partial class MainViewModel : ObservableObject
{
    private static AppSession Session => AppSession.Current;
    private static BOSS.Core.Licensing.LicenceSession Licence => BOSS.Core.Licensing.LicenceSession.Current;
    public bool PeutDeconnexionUtilisateurs => Licence.APermission("SAGE100_DECONNEXION_UTILISATEURS");
    public bool PeutVerrousOterTous => Licence.APermission("SAGE100_VERROUS_OTER_TOUS");
    public bool PeutVerrousGestion => Licence.APermission("SAGE100_VERROUS_GESTION");
    public bool PeutRequeteur => Licence.APermission("OUTILS_REQUETEUR");
    public bool PeutRecherche => Licence.APermission("OUTILS_RECHERCHE");
    public bool PeutGestionUtilisateurs => Licence.APermission("OUTILS_GESTION_UTILISATEURS");
    public bool PeutArticlesRecodification => Licence.APermission("ARTICLES_RECODIFICATION");
    public bool PeutArticlesSommeil => Licence.APermission("ARTICLES_SOMMEIL");
    public bool PeutTiersRecodification => Licence.APermission("TIERS_RECODIFICATION");
    public bool PeutTiersSommeil => Licence.APermission("TIERS_SOMMEIL");
    public bool PeutTiersModelesReglement => Licence.APermission("TIERS_MODELES_REGLEMENT");
    public bool PeutComptesRecodification => Licence.APermission("COMPTES_RECODIFICATION");
    public bool PeutComptesSommeil => Licence.APermission("COMPTES_SOMMEIL");
    public bool PeutComptesReaffectation => Licence.APermission("COMPTES_REAFFECTATION");
    public bool PeutEcrituresCloture => Licence.APermission("ECRITURES_CLOTURE");
    public bool PeutTaxesRecodification => Licence.APermission("TAXES_RECODIFICATION");
    public bool PeutJournauxRecodification => Licence.APermission("JOURNAUX_RECODIFICATION");
    public bool PeutJournauxSommeil => Licence.APermission("JOURNAUX_SOMMEIL");
    public bool PeutAnalytiqueRecodification => Licence.APermission("ANALYTIQUE_RECODIFICATION");
    public bool PeutAnalytiqueSommeil => Licence.APermission("ANALYTIQUE_SOMMEIL");
    public bool PeutColonnagesLiberer => Licence.APermission("COLONNAGES_LIBERER");
    public bool PeutMigrationsSauvegarde => Licence.APermission("MIGRATIONS_SAUVEGARDE");
    public bool PeutMigrationsRestauration => Licence.APermission("MIGRATIONS_RESTAURATION");
    public bool PeutMigrationsRaccourcis => Licence.APermission("MIGRATIONS_RACCOURCIS");
    public bool PeutMigrationsBaseVierge => Licence.APermission("MIGRATIONS_BASE_VIERGE");
    public bool PeutMaintenanceBases => Licence.APermission("MAINTENANCE_BASES");
    public bool PeutPlanificationSauvegardes => Licence.APermission("PLANIFICATION_SAUVEGARDES");
    public bool PeutTachesSage => Licence.APermission("TACHES_SAGE");

    public bool ShowAdminMenu =>
        PeutRequeteur || PeutRecherche || PeutGestionUtilisateurs
        || PeutArticlesRecodification || PeutArticlesSommeil
        || PeutTiersRecodification || PeutTiersSommeil || PeutTiersModelesReglement
        || PeutComptesRecodification || PeutComptesSommeil || PeutComptesReaffectation
        || PeutEcrituresCloture || PeutTaxesRecodification
        || PeutJournauxRecodification || PeutJournauxSommeil
        || PeutAnalytiqueRecodification || PeutAnalytiqueSommeil
        || PeutColonnagesLiberer
        || PeutMigrationsSauvegarde || PeutMigrationsRestauration || PeutMigrationsRaccourcis || PeutMigrationsBaseVierge || PeutMaintenanceBases || PeutPlanificationSauvegardes || PeutTachesSage;

    public bool NotSpc => !Session.IsSpc;
    public bool ShowGestionUsers => IsSage100Base && PeutGestionUtilisateurs;
    public bool ShowSage100Menu => IsSage100Base
        && (PeutDeconnexionUtilisateurs || PeutVerrousOterTous || PeutVerrousGestion);
    // Les menus n'apparaissent que si la licence accorde la permission ET que la base propose la table.
    public bool ShowArticlesMenu => HasArticle && (PeutArticlesRecodification || PeutArticlesSommeil);
    public bool ShowTiersMenu => HasTiers && (PeutTiersRecodification || PeutTiersSommeil || PeutTiersModelesReglement);
    public bool ShowComptesMenu => HasCompteG && (PeutComptesRecodification || PeutComptesSommeil || PeutComptesReaffectation);
    public bool ShowTaxesMenu => HasTaxe && PeutTaxesRecodification;
    public bool ShowJournauxMenu => HasJournaux && (PeutJournauxRecodification || PeutJournauxSommeil);
    public bool ShowAnalytiqueMenu => HasAnalytique && (PeutAnalytiqueRecodification || PeutAnalytiqueSommeil);
    public bool ShowMigrationsMenu => NotSpc && (PeutMigrationsSauvegarde || PeutMigrationsRestauration || PeutMigrationsRaccourcis || PeutMigrationsBaseVierge);
    public bool ShowMaintenanceBasesItem => NotSpc && PeutMaintenanceBases;
    public bool ShowPlanificationItem => NotSpc && PeutPlanificationSauvegardes;
    public bool ShowTachesSageItem => NotSpc && PeutTachesSage;
    public bool ShowColonnagesItem => IsSage100Base && PeutColonnagesLiberer;
    public bool ShowClotureItem => IsSage100Base && PeutEcrituresCloture;
    public string SchemaLabel => Session.SelectedDatabase?.Schema ?? "";
    public string DatabaseCountLabel
    {
        get
        {
            var total = Databases.Count;
            if (!IsSearching)
            {
                return $"{total} base(s)";
            }
            var matching = DatabasesView.Cast<object>().Count();
            return $"{matching} / {total} base(s)";
        }
    }

    private bool IsSearching
    {
        get
        {
            var q = DatabaseFilter?.Trim() ?? "";
            return q.Length > 0 && q != SelectedDatabaseName;
        }
    }

    private bool FilterDatabase(object item)
    {
        if (!IsSearching)
        {
            return true;
        }
        // La base sélectionnée reste TOUJOURS visible (sinon l'utilisateur ne savait pas quelle base il avait choisie).
        return item is string name && (name == SelectedDatabaseName
            || name.Contains(DatabaseFilter.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public ObservableCollection<string> Databases { get; } = new();

    public ICollectionView DatabasesView { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DatabaseCountLabel))]
    private string _databaseFilter = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DatabaseCountLabel), nameof(AucuneBaseHint))]
    private string? _selectedDatabaseName;

    public string AucuneBaseHint => string.IsNullOrEmpty(SelectedDatabaseName)
        ? "Sélectionnez une base pour afficher les fonctions par module (recodification, mise en sommeil...)."
        : "";

    [ObservableProperty] private bool _canOterVerrous;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGestionUsers), nameof(ShowSage100Menu), nameof(ShowColonnagesItem), nameof(ShowClotureItem))]
    private bool _isSage100Base;
    [ObservableProperty] private string _typeLabel = "—";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowArticlesMenu))]
    private bool _hasArticle;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTiersMenu))]
    private bool _hasTiers;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowComptesMenu))]
    private bool _hasCompteG;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTaxesMenu))]
    private bool _hasTaxe;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowJournauxMenu))]
    private bool _hasJournaux;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAnalytiqueMenu))]
    private bool _hasAnalytique;
    [ObservableProperty] private string _statusText = "Non connecté";
    [ObservableProperty] private ViewModelBase _current;

    public MainViewModel()
    {
        DatabasesView = CollectionViewSource.GetDefaultView(Databases);
        DatabasesView.Filter = FilterDatabase;
        _current = new PlaceholderViewModel("Bienvenue dans BOSS",
            "Sélectionnez une base en haut de la fenêtre, puis choisissez une opération dans les menus.", "accueil");
    }

    partial void OnDatabaseFilterChanged(string value)
    {
        DatabasesView.Refresh();
        OnPropertyChanged(nameof(DatabaseCountLabel));
    }

    partial void OnSelectedDatabaseNameChanged(string? value) => _ = ClassifyAsync(value);

    public async Task StartAsync()
    {
        if (!Session.Config.IsComplete && Dialogs.ShowSettings())
        {
            Session.ReloadSettings();
        }
        await ConnectAsync();
        // Vérifie en arrière-plan (non bloquant) si une nouvelle version est disponible.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            _ = VerifierMiseAJourAsync(version);
        }
    }

    [ObservableProperty] private bool _miseAJourDisponible;
    [ObservableProperty] private string _texteMiseAJour = "";
    private string? _urlMiseAJour;
    private bool _telechargementMiseAJourEnCours;

    private async Task VerifierMiseAJourAsync(Version versionLocale)
    {
        var resultat = await BOSS.Core.Licensing.MiseAJourVerificateur.VerifierAsync(versionLocale, "https://licence.cymedor.com");
        if (!resultat.DisponibleNouvelleVersion || resultat.UrlTelechargement == null)
        {
            return;
        }
        _urlMiseAJour = resultat.UrlTelechargement;
        TexteMiseAJour = $"Une nouvelle version ({resultat.VersionServeur}) est disponible — cliquez pour l'installer.";
        MiseAJourDisponible = true;
    }

    [RelayCommand]
    private async Task InstallerMiseAJour()
    {
        if (_urlMiseAJour == null || _telechargementMiseAJourEnCours)
        {
            return;
        }
        _telechargementMiseAJourEnCours = true;
        TexteMiseAJour = "Téléchargement de la mise à jour en cours...";
        try
        {
            var cheminLocal = await BOSS.Core.Licensing.MiseAJourVerificateur.TelechargerAsync(_urlMiseAJour, "Installeur_CymeDorBOSS.exe");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = cheminLocal, UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            TexteMiseAJour = $"Échec du téléchargement : {ex.Message}";
            _telechargementMiseAJourEnCours = false;
        }
    }

    // Vérificateur automatique de recette : enchaîne les vues (chargements) sans interaction.
    public async Task SmokeNavigateAsync()
    {
        // La recette n'ouvre que ce que la licence accorde : toutes les options de ses écrans.
        if (!(PeutMigrationsSauvegarde && PeutMigrationsRestauration && PeutMigrationsBaseVierge && PeutPlanificationSauvegardes
              && PeutTachesSage && PeutTiersRecodification && PeutTiersSommeil && PeutComptesReaffectation && PeutTiersModelesReglement
              && PeutGestionUtilisateurs && PeutDeconnexionUtilisateurs && PeutVerrousGestion && PeutAnalytiqueRecodification
              && PeutAnalytiqueSommeil && PeutRequeteur && PeutRecherche && PeutMigrationsRaccourcis))
        {
            return;
        }
        string[] targets = { "sauvegardes", "restaurations", "creerfichierssage", "planification", "tachessage",
            "renommer|F_COMPTET", "sommeil|F_COMPTET", "reaffectation", "modelereglement",
            "gestionutilisateurs", "deconnecter", "verrous",
            "renommeranalytique", "sommeilanalytique", "editeurrequetes", "recherche", "migrer" };
        foreach (var t in targets)
        {
            await NavigateCommand.ExecuteAsync(t);
        }
    }

    private async Task ConnectAsync()
    {
        StatusText = "Connexion…";
        try
        {
            await Session.ConnectAsync();
            Databases.Clear();
            foreach (var db in Session.Server.Databases.Select(d => d.CompanyName))
            {
                Databases.Add(db);
            }
            OnPropertyChanged(nameof(DatabaseCountLabel));
            StatusText = Session.IsConnected
                ? $"Connecté à {Session.Config.ServerName} — {Session.Server.Databases.Count} base(s)"
                : "Non connecté — vérifiez les paramètres";
            OnPropertyChanged(nameof(NotSpc));
            OnPropertyChanged(nameof(ShowGestionUsers));
            OnPropertyChanged(nameof(ShowSage100Menu));
            OnPropertyChanged(nameof(ShowMigrationsMenu));
            OnPropertyChanged(nameof(ShowMaintenanceBasesItem));
            OnPropertyChanged(nameof(ShowPlanificationItem));
            OnPropertyChanged(nameof(ShowTachesSageItem));
            if (!string.IsNullOrEmpty(Session.Settings.LastBase) && Databases.Contains(Session.Settings.LastBase))
            {
                SelectedDatabaseName = Session.Settings.LastBase;
            }
        }
        catch (Exception ex)
        {
            StatusText = "Échec de connexion";
            Dialogs.Warn($"Connexion impossible : {ex.Message}", "BOSS");
        }
    }

    private async Task ClassifyAsync(string? name)
    {
        CanOterVerrous = false;
        IsSage100Base = false;
        HasArticle = HasTiers = HasCompteG = HasTaxe = HasJournaux = HasAnalytique = false;
        var previous = Session.SelectedDatabase;
        var db = name == null ? null : Session.Server.Databases.FirstOrDefault(d => d.CompanyName == name);
        Session.SelectedDatabase = db;
        OnPropertyChanged(nameof(SchemaLabel));
        if (db == null)
        {
            TypeLabel = "—";
            return;
        }
        // Un module ouvert est remplacé par l'accueil quand on change de base.
        if (!ReferenceEquals(db, previous) && Current is not PlaceholderViewModel)
        {
            Current = new PlaceholderViewModel("BOSS", $"Base « {db.CompanyName} » sélectionnée. Choisissez une opération dans les menus.", "accueil");
        }
        Session.Settings.LastBase = name;
        Session.Settings.Save();
        TypeLabel = "Analyse…";
        try
        {
            var cls = await db.GetClassificationAsync();
            bool article = await db.TableExistsAsync("F_ARTICLE"), tiers = await db.TableExistsAsync("F_COMPTET"),
                compteG = await db.TableExistsAsync("F_COMPTEG"), taxe = await db.TableExistsAsync("F_TAXE"),
                journaux = await db.TableExistsAsync("F_JOURNAUX"), analytique = await db.TableExistsAsync("F_COMPTEA");
            // A base chosen meanwhile has its own run, whose results stand.
            if (!ReferenceEquals(Session.SelectedDatabase, db)) return;
            Session.SelectedClassification = cls;
            TypeLabel = cls.Label;
            IsSage100Base = cls.Sage100 || cls.ArchiveSage100;
            // Ôter les verrous : réservé à l'administrateur Sage (rôle SA de la base) ou à l'admin SPC — pas un password.
            CanOterVerrous = (Session.IsSysAdmin || Session.IsSpc) && IsSage100Base;
            HasArticle = article;
            HasTiers = tiers;
            HasCompteG = compteG;
            HasTaxe = taxe;
            HasJournaux = journaux;
            HasAnalytique = analytique;
        }
        catch
        {
            if (ReferenceEquals(Session.SelectedDatabase, db)) TypeLabel = "Indéterminé";
        }
    }

    private SageDatabase? RequireBase()
    {
        if (Session.SelectedDatabase == null)
        {
            Dialogs.Info("Veuillez d'abord sélectionner une base.", "BOSS");
        }
        return Session.SelectedDatabase;
    }

    private async Task ShowAsync(ViewModelBase vm)
    {
        Current = vm;
        await vm.InitializeAsync();
    }

    // target = "module|tableOuTiret" (ex : "renommer|F_COMPTET", "sauvegardes")
    [RelayCommand]
    private async Task Navigate(string target)
    {
        var parts = target.Split('|');
        var module = parts[0];
        var table = parts.Length > 1 ? parts[1] : null;
        switch (module)
        {
            case "renommer":
                if (RequireBase() is { } rdb) await ShowAsync(new RenommerViewModel(rdb, RenameDefinition.For(table)));
                break;
            case "sauvegardes":
                await ShowAsync(new SauvegardesViewModel());
                break;
            case "restaurations":
                await ShowAsync(new RestaurationsViewModel());
                break;
            case "creerfichierssage":
                await ShowAsync(new CreerFichiersSageViewModel());
                break;
            case "planification":
                await ShowAsync(new PlanificationViewModel());
                break;
            case "tachessage":
                await ShowAsync(new TachesSageViewModel());
                break;
            case "sommeil":
                if (RequireBase() is { } sdb) await ShowAsync(new SommeilViewModel(sdb, SommeilDefinition.For(table)));
                break;
            case "reaffectation":
                if (RequireBase() is { } adb) await ShowAsync(new ReaffectationViewModel(adb));
                break;
            case "cloture":
                if (RequireBase() is { } clb) await ShowAsync(new ClotureViewModel(clb));
                break;
            case "modelereglement":
                if (RequireBase() is { } mrdb) await ShowAsync(new ModeleReglementViewModel(mrdb));
                break;
            case "gestionutilisateurs":
                if (RequireBase() is { } ugdb) await ShowAsync(new GestionUtilisateursViewModel(ugdb));
                break;
            case "deconnecter":
                if (RequireBase() is { } ddb) await ShowAsync(new DeconnecterUserViewModel(ddb));
                break;
            case "verrous":
                if (RequireBase() is { } vdb) await ShowAsync(new VerrousViewModel(vdb));
                break;
            case "renommeranalytique":
                if (RequireBase() is { } raidb) await ShowAsync(new RenommerAnalytiqueViewModel(raidb));
                break;
            case "sommeilanalytique":
                if (RequireBase() is { } sadb) await ShowAsync(new SommeilAnalytiqueViewModel(sadb));
                break;
            case "editeurrequetes":
                if (RequireBase() is { } qdb) await ShowAsync(new EditeurRequetesViewModel(qdb));
                break;
            case "recherche":
                if (RequireBase() is { } rsdb) await ShowAsync(new RechercheViewModel(rsdb));
                break;
            case "migrer":
                await ShowAsync(new MigrerRaccourcisViewModel());
                break;
        }
    }

    [RelayCommand]
    private void InsertSchema()
    {
        var schema = Session.SelectedDatabase?.Schema;
        if (!string.IsNullOrEmpty(schema))
        {
            QueryEditorBridge.InsertAtCaret?.Invoke(schema + ".");
        }
    }

    [RelayCommand]
    private async Task OpenSettings()
    {
        if (Dialogs.ShowSettings())
        {
            Session.ReloadSettings();
            await ConnectAsync();
        }
    }

    [RelayCommand]
    private void Personnalisation() => Dialogs.ShowPersonnalisation();

    [RelayCommand]
    private void Help() => Dialogs.ShowHelp(Current.HelpKey);

    [RelayCommand]
    private void Accueil() => Current = string.IsNullOrEmpty(SelectedDatabaseName)
        ? new PlaceholderViewModel("Bienvenue dans BOSS",
            "Sélectionnez une base en haut de la fenêtre, puis choisissez une opération dans les menus.", "accueil")
        : new PlaceholderViewModel("BOSS", $"Base « {SelectedDatabaseName} » sélectionnée. Choisissez une opération dans les menus.", "accueil");

    [RelayCommand]
    private void OpenDocumentation() => Dialogs.ShowDocumentation();

    [RelayCommand]
    private void Deconnexion()
    {
        if (!Dialogs.Confirm("Vous allez être déconnecté(e) — l'application va se fermer." +
            " Au prochain lancement, une réidentification sera demandée (par empreinte digitale si activée, sinon par mot de passe).", "Se déconnecter"))
        {
            return;
        }
        var s = LicenceSettings.Load();
        s.Verrouille = true;
        s.Save();
        Application.Current.Shutdown();
    }

    [RelayCommand]
    private void Quit() => Application.Current.Shutdown();

    [RelayCommand]
    private void About() => Dialogs.ShowAbout();

    // --- Menu Maintenance ---
    [RelayCommand]
    private async Task Maintenance(string? action)
    {
        if (action == "createdb")
        {
            await CreateDatabaseAsync();
            return;
        }
        if (RequireBase() is not { } db)
        {
            return;
        }
        string label;
        Func<SageDatabase, Task> op;
        if (action == "colonnages")
        {
            label = "Libération des colonnages";
            op = d => Session.Maintenance.LibererColonnagesAsync(d);
        }
        else
        {
            return;
        }
        try
        {
            await op(db);
            Dialogs.Info($"{label} : terminé.", "Maintenance");
        }
        catch (Exception ex)
        {
            Dialogs.Error($"{label} : erreur — {ex.Message}", "Maintenance");
        }
    }

    // --- Menu en-tête « Sage 100 » ---
    [RelayCommand]
    private async Task OterVerrous()
    {
        if (RequireBase() is not { } db)
        {
            return;
        }
        try
        {
            var n = await Session.Locks.PurgeAllLocksAsync(db);
            Dialogs.Info(n < 0 ? "Verrous ôtés" : $"Verrous ôtés ({n}).", "Ôter les verrous");
        }
        catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 4060)
        {
            Dialogs.Error("Vous n'avez pas les droits pour effectuer cette opération", "Ôter les verrous");
        }
        catch (Exception ex)
        {
            Dialogs.Error($"Ôter les verrous : erreur — {ex.Message}", "Ôter les verrous");
        }
    }

    // --- Création d'une nouvelle base SQL (équivalent de l'ancien « Création ») ---
    private async Task CreateDatabaseAsync()
    {
        var name = Dialogs.Input("Nom de la base à créer :", "Création de base");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        var safe = name.Replace("]", "]]");
        try
        {
            await Session.Sql.ExecuteAsync("master",
                $"CREATE DATABASE [{safe}]; ALTER AUTHORIZATION ON DATABASE :: [{safe}] TO sa;");
            await ConnectAsync();
            Dialogs.Info("Base créée.", "BOSS");
        }
        catch (Exception ex)
        {
            Dialogs.Error($"Création impossible : {ex.Message}", "BOSS");
        }
    }
}
