using BOSS.App.Help;

namespace BOSS.App.ViewModels;

/// <summary>Base des écrans affichés dans la fenêtre principale.</summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private bool _isBusy;

    /// <summary>Clé de l'aide de l'écran (touche F1).</summary>
    public virtual string HelpKey => HelpTopics.DefaultKey;

    /// <summary>Chargement à l'ouverture de l'écran.</summary>
    public virtual Task InitializeAsync() => Task.CompletedTask;
}

/// <summary>Écran d'accueil : un titre et un message.</summary>
public sealed class PlaceholderViewModel : ViewModelBase
{
    private readonly string _helpKey;

    public PlaceholderViewModel(string title, string message, string helpKey)
    {
        Title = title;
        Message = message;
        _helpKey = helpKey;
    }

    public string Message { get; }

    public override string HelpKey => _helpKey;
}
