using System.Collections.ObjectModel;
using BOSS.App.Actions;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Security;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels;

/// <summary>
/// Tâches Sage : traitements Sage 100 sans interface, enregistrés à chaque modification dans
/// sagebatchs.json. La commande générée et ses points bloquants suivent chaque saisie.
/// </summary>
public sealed partial class TachesSageViewModel : ViewModelBase
{
    private static AppSession Session => AppSession.Current;

    /// <summary>Natures de transfert « achats » : les listes de vente deviennent celles d'achat.</summary>
    private static readonly string[] TransfertsAchat = ["1", "3", "5"];

    private readonly SageInstallLocator _locator = new();
    /// <summary>
    /// Built once from Session.Sql when the view model is created.
    /// </summary>
    private readonly SageLookupService _lookup = new(Session.Sql);
    private readonly SageBatchActions _actions = new();
    private IReadOnlyDictionary<string, List<string>> _index = new Dictionary<string, List<string>>();
    /// <summary>
    /// True while a batch's values are pushed to the screen. Changed and Save return early, so
    /// echoed setters do not rewrite the file, and OnSelectedAppChanged does not replace the stored
    /// definition.
    /// </summary>
    private bool _loading;

    /// <summary>Paramètres indisponibles faute de l'option de société qu'ils demandent.</summary>
    private readonly HashSet<string> _optionOff = new();

    public override string HelpKey => "tachessage";

    public ObservableCollection<SageBatchRowVM> Batches { get; } = new();
    public ObservableCollection<SageParamRowVM> Params { get; } = new();
    public ObservableCollection<SageBatchDefinition> Definitions { get; } = new();
    public IReadOnlyList<SageAppInfo> Apps => SageAppInfo.All;
    /// <summary>
    /// Snapshot taken at construction with case-sensitive de-duplication; databases added to the
    /// server later are not listed.
    /// </summary>
    public IReadOnlyList<string> Databases { get; } = Session.Server.Databases.Select(d => d.Name).Distinct().ToList();

    /// <summary>Emplacement du fichier des tâches, rappelé au survol de « Enregistrement automatique ».</summary>
    public string StorePath => SageBatchStore.DefaultPath;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBatch))] private SageBatchRowVM? _selectedBatch;
    [ObservableProperty] private SageAppInfo? _selectedApp;
    [ObservableProperty] private SageBatchDefinition? _selectedDefinition;
    [ObservableProperty] private string _commandText = "";
    [ObservableProperty] private IReadOnlyList<string> _errors = Array.Empty<string>();
    [ObservableProperty] private string _linkFilesLabel = "";
    [ObservableProperty] private string _runStatus = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestCommand), nameof(StopCommand))] private bool _isRunning;

    public bool HasBatch => SelectedBatch != null;
    private SageBatch? Model => SelectedBatch?.Model;

    public TachesSageViewModel()
    {
        Title = "Tâches Sage";
        Subtitle = "Traitements Sage 100 sans interface : commande générée, export .cmd et test";
        foreach (var b in SageBatchStore.Load()) Batches.Add(new SageBatchRowVM(b));
        SelectedBatch = Batches.FirstOrDefault();
    }

    // ----- Champs de la tâche sélectionnée (chaque modification est enregistrée) -----

    public string Name
    {
        get => Model?.Name ?? "";
        set { if (SelectedBatch is { } b) { b.Name = value; Changed(); } }
    }

    public string Database
    {
        get => Model?.Database ?? "";
        // Only saves, without rebuilding; links, parameters and the command are refreshed by
        // OnDatabaseEdited when the entry ends.
        set { if (Model is { } m) { m.Database = value.Trim(); SelectedBatch!.RefreshSummary(); Save(); } }
    }

    public string SageFilesRoot
    {
        get => Model?.SageFilesRoot ?? "";
        // Reindex rebuilds once, then Changed rebuilds again and saves.
        set { if (Model is { } m) { m.SageFilesRoot = value.Trim(); Reindex(); Changed(); } }
    }

    public string ExePath
    {
        get => Model?.ExePath ?? "";
        set { if (Model is { } m) { m.ExePath = value.Trim(); Changed(); } }
    }

    public string User
    {
        get => Model?.User ?? "";
        set { if (Model is { } m) { m.User = value; Changed(); } }
    }

    public bool UsePassword
    {
        get => Model?.UsePassword ?? false;
        set { if (Model is { } m) { m.UsePassword = value; Changed(); } }
    }

    /// <summary>Mot de passe saisi, conservé chiffré (DPAPI) dans la tâche.</summary>
    public string Password
    {
        // Each read decrypts and each write re-encrypts; this setter stores only the protected
        // form in the model.
        get => Model is { } m ? SecretProtector.Unprotect(m.ProtectedPassword) : "";
        set { if (Model is { } m) { m.ProtectedPassword = SecretProtector.Protect(value); Changed(); } }
    }

    public bool Silent { get => Model?.Silent ?? false; set { if (Model is { } m) { m.Silent = value; Changed(); } } }
    public bool Quit { get => Model?.Quit ?? false; set { if (Model is { } m) { m.Quit = value; Changed(); } } }
    public bool NoPrompt { get => Model?.NoPrompt ?? false; set { if (Model is { } m) { m.NoPrompt = value; Changed(); } } }
    public bool AllCompanies { get => Model?.AllCompanies ?? false; set { if (Model is { } m) { m.AllCompanies = value; Changed(); } } }

    public bool AllowsAll => SelectedDefinition?.AllowsAll == true;
    public bool AllowsNoPrompt => SelectedDefinition?.AllowsNoPrompt == true;
    public string DefinitionDescription => SelectedDefinition?.Description ?? "";

    partial void OnSelectedBatchChanged(SageBatchRowVM? value)
    {
        _loading = true;
        try
        {
            var def = value is null ? null : SageBatchDefinition.Find(value.Model.DefinitionKey);
            SelectedApp = def is null ? null : SageAppInfo.For(def.App);
            SelectedDefinition = def;
            // These properties read through Model, so all of them must be raised when the batch
            // changes.
            foreach (var p in new[] { nameof(Name), nameof(Database), nameof(SageFilesRoot), nameof(ExePath), nameof(User),
                         nameof(UsePassword), nameof(Password), nameof(Silent), nameof(Quit), nameof(NoPrompt), nameof(AllCompanies) })
                OnPropertyChanged(p);
        }
        finally { _loading = false; }
        // Runs after _loading is reset; parameters are reloaded without saving, because nothing
        // was edited.
        Reindex();
        _ = LoadParamsAsync();
    }

    partial void OnSelectedAppChanged(SageAppInfo? value)
    {
        Definitions.Clear();
        if (value is null) return;
        foreach (var d in SageBatchDefinition.ForApp(value.App)) Definitions.Add(d);
        // While loading, the stored definition is set just after, so the first definition must not
        // be forced.
        if (!_loading) SelectedDefinition = Definitions.FirstOrDefault();
    }

    partial void OnSelectedDefinitionChanged(SageBatchDefinition? value)
    {
        OnPropertyChanged(nameof(AllowsAll));
        OnPropertyChanged(nameof(AllowsNoPrompt));
        OnPropertyChanged(nameof(DefinitionDescription));
        // Reselecting the stored definition keeps its values; any other definition clears all
        // stored values.
        if (_loading || Model is not { } m || value is null || m.DefinitionKey == value.Key) return;
        m.DefinitionKey = value.Key;
        m.Values.Clear();
        SelectedBatch!.RefreshSummary();
        // Saved so the new definition's defaults are written to the batch.
        _ = LoadParamsAsync(save: true);
    }

    /// <summary>Appelé quand la saisie de la base est terminée : raccourcis, listes et options relus.</summary>
    public void OnDatabaseEdited()
    {
        Reindex();
        _ = LoadParamsAsync();
    }

    // ----- Paramètres du traitement -----

    private SageDatabase? SelectedDatabase =>
        Model is { } m ? Session.Server.Databases.FirstOrDefault(d => string.Equals(d.Name, m.Database, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>Une ligne par paramètre, valeurs reprises de la tâche ; options de société et listes lues dans la base.</summary>
    private async Task LoadParamsAsync(bool save = false)
    {
        Params.Clear();
        if (Model is not { } m || SelectedDefinition is not { } def) { Rebuild(); return; }
        // Options are re-read for each load, so an option from the previous batch or database does
        // not linger.
        _optionOff.Clear();
        foreach (var p in def.Parameters)
        {
            // Declared before assignment so the callback can refer to its own row.
            SageParamRowVM? row = null;
            // Stored value first, then the parameter default, then an empty string.
            row = new SageParamRowVM(p, m.Values.TryGetValue(p.Name, out var v) ? v : p.DefaultValue ?? "", () => ParamChanged(row));
            Params.Add(row);
        }
        // The first pass shows the rows at once; the second, after the company options are read,
        // disables those whose option is off.
        ParamChanged(null, save);
        // No server database matches the name (compared case-insensitively): no options are
        // checked and no suggestions are loaded.
        if (SelectedDatabase is not { } db) return;
        foreach (var p in def.Parameters.Where(p => p.RequiresCompanyOption != SageCompanyOption.None))
            if (!await _lookup.IsCompanyOptionEnabledAsync(db, p.RequiresCompanyOption)) _optionOff.Add(p.Name);
        ParamChanged(null, save);
        await LoadSuggestionsAsync(db);
    }

    private SageLookupSource SourceFor(SageBatchParam p)
    {
        // A null Transfert is not in the array, so a batch without one keeps the sale lists.
        if (!p.LookupFollowsTransfert || !TransfertsAchat.Contains(Model?.Values.GetValueOrDefault("Transfert"))) return p.Lookup;
        return p.Lookup switch
        {
            SageLookupSource.SouchesVente => SageLookupSource.SouchesAchat,
            SageLookupSource.CategoriesComptablesVente => SageLookupSource.CategoriesComptablesAchat,
            _ => p.Lookup
        };
    }

    private async Task LoadSuggestionsAsync(SageDatabase db, Func<SageParamRowVM, bool>? which = null)
    {
        foreach (var row in Params.Where(r => r.IsLookup && (which?.Invoke(r) ?? true)).ToList())
        {
            try { row.Suggestions = await _lookup.GetAsync(db, SourceFor(row.Param), row.Value); }
            catch { row.Suggestions = Array.Empty<string>(); }
        }
    }

    /// <summary>
    /// Valeurs reportées dans la tâche ; une option n'est disponible que si celles qui l'activent sont
    /// cochées, et une option cochée impose (et verrouille) celles qu'elle implique.
    /// </summary>
    private void ParamChanged(SageParamRowVM? changed, bool save = true)
    {
        if (Model is not { } m) return;
        var checkedFlags = Params.Where(r => r.Param.Kind == SageParamKind.Boolean && r.BoolValue).ToList();
        // Names implied by any checked boolean; a flag is locked as long as at least one flag that
        // implies it stays checked.
        var imposed = checkedFlags.SelectMany(r => r.Param.Implies).ToHashSet();
        foreach (var row in Params)
        {
            row.IsLocked = imposed.Contains(row.Param.Name);
            // Locking runs before the availability check, so an imposed flag whose enabler is
            // unchecked ends up emptied anyway.
            if (row.IsLocked && !row.BoolValue) row.SetValueSilently("1");
            row.IsAvailable = !_optionOff.Contains(row.Param.Name)
                && row.Param.EnabledBy.All(e => Params.Any(o => o.Param.Name == e && o.BoolValue));
            if (!row.IsAvailable && row.Value.Length > 0) row.SetValueSilently("");
        }
        // Read before values are written back, so a change of Transfert can be detected below.
        string? transfert = m.Values.GetValueOrDefault("Transfert");
        foreach (var row in Params)
        {
            // Empty values are removed rather than stored as empty strings.
            if (row.Value.Length > 0) m.Values[row.Param.Name] = row.Value;
            else m.Values.Remove(row.Param.Name);
        }
        if (save) Changed();
        else Rebuild();
        if (SelectedDatabase is { } db)
        {
            // A changed Transfert reloads only the lists that follow it; article suggestions
            // refresh only for the row being edited.
            if (transfert != m.Values.GetValueOrDefault("Transfert"))
                _ = LoadSuggestionsAsync(db, r => r.Param.LookupFollowsTransfert);
            if (changed?.Param.Lookup == SageLookupSource.Articles)
                _ = LoadSuggestionsAsync(db, r => r == changed);
        }
    }

    // ----- Commande générée -----

    private void Reindex()
    {
        _index = Model is { } m ? _locator.IndexLinkFiles([m.SageFilesRoot]) : new Dictionary<string, List<string>>();
        Rebuild();
    }

    private SageLinkFiles LinkFiles =>
        Model is { } m && SelectedDefinition is { } def ? _locator.Resolve(_index, m.Database, def.App) : SageLinkFiles.None;

    private void Rebuild()
    {
        if (Model is not { } m || SelectedDefinition is not { } def)
        {
            CommandText = "";
            Errors = Array.Empty<string>();
            LinkFilesLabel = "";
        }
        else
        {
            var files = LinkFiles;
            CommandText = SageCommandBuilder.Build(m, def, files).FullLine;
            Errors = SageCommandBuilder.Validate(m, def, files);
            // Empty file names are left out; the remaining ones are separated by three spaces.
            LinkFilesLabel = string.Join("   ", new[] { files.AppFile, files.CompanyFile }.Where(f => f.Length > 0));
        }
        // These CanExecute checks read CommandText and Errors, so they must be re-evaluated after
        // each rebuild.
        CopyCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        TestCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Commande régénérée et tâches enregistrées.</summary>
    private void Changed()
    {
        if (_loading) return;
        Rebuild();
        Save();
    }

    private void Save()
    {
        if (_loading) return;
        try { SageBatchStore.SaveRaw(SageBatchStore.Serialize(Batches.Select(b => b.Model).ToList())); }
        catch (Exception ex) { Dialogs.Warn("Enregistrement des tâches impossible : " + ex.Message); }
    }

    // ----- Commandes -----

    [RelayCommand]
    private void New()
    {
        // A new task starts on the database currently selected in the session.
        var row = new SageBatchRowVM(new SageBatch { Database = Session.SelectedDatabase?.Name ?? "" });
        Batches.Add(row);
        SelectedBatch = row;
        // Selecting the first app fills Definitions and, outside loading, picks the first
        // definition, which stores its key.
        SelectedApp = Apps[0];
        Save();
    }

    [RelayCommand]
    private void Delete()
    {
        if (SelectedBatch is not { } b || !Dialogs.Confirm($"Supprimer la tâche « {b.Name} » ?", "Tâches Sage")) return;
        Batches.Remove(b);
        // Falls back to the first remaining task, or null when the list is empty.
        SelectedBatch = Batches.FirstOrDefault();
        Save();
    }

    [RelayCommand]
    private void BrowseRoot()
    {
        // The setter does not raise PropertyChanged itself, so the view is told explicitly.
        if (Dialogs.PickFolder("Dossier des raccourcis Sage") is { } f) { SageFilesRoot = f; OnPropertyChanged(nameof(SageFilesRoot)); }
    }

    [RelayCommand]
    private void BrowseExe()
    {
        if (Dialogs.OpenFile("Programmes (*.exe)|*.exe", "Exécutable Sage") is { } f) { ExePath = f; OnPropertyChanged(nameof(ExePath)); }
    }

    [RelayCommand]
    private void Detect()
    {
        if (SelectedApp is not { } app) return;
        if (_locator.FindExecutable(app.App) is { } exe) { ExePath = exe; OnPropertyChanged(nameof(ExePath)); }
        else Dialogs.Info($"{app.Label} n'est pas installé sur ce poste : la tâche devra s'exécuter sur une machine qui en dispose.");
    }

    private bool HasCommand() => CommandText.Length > 0;
    private bool IsValid() => HasCommand() && Errors.Count == 0;

    [RelayCommand(CanExecute = nameof(HasCommand))]
    private void Copy() => SageBatchActions.CopyCommand(CommandText);

    [RelayCommand(CanExecute = nameof(IsValid))]
    private void Export()
    {
        // A null path means nothing was exported, and no message is shown.
        if (SageBatchActions.ExportCmd(Model!, SelectedDefinition!, LinkFiles) is { } path)
            Dialogs.Info("Script enregistré : " + path, "Exporter .cmd");
    }

    /// <summary>
    /// Also requires no run in progress; IsRunning re-evaluates both Test and Stop.
    /// </summary>
    private bool CanTest() => IsValid() && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        IsRunning = true;
        RunStatus = "Traitement en cours…";
        try { RunStatus = SageBatchActions.Describe(await _actions.RunAsync(Model!)); }
        finally { IsRunning = false; }
    }

    private bool CanStop() => IsRunning;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop() => _actions.Stop();
}
