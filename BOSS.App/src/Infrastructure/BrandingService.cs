using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BOSS.App.Infrastructure;

/// <summary>
/// Identité de marque de BOSS : dénomination, slogan, logo et icône des fenêtres.
///
/// Singleton observable : changer la dénomination rafraîchit toutes les vues
/// d'un coup, sans redémarrage. Si le logo est illisible, aucun visuel n'est
/// affiché.
/// </summary>
public sealed class BrandingService : ObservableObject
{
    /// <summary>
    /// Built once per process; Branding is read from the store when the first access occurs.
    /// </summary>
    public static BrandingService Instance { get; } = new();

    /// <summary>Dénomination utilisée tant qu'aucune n'a été saisie.</summary>
    public const string DefaultCompanyName = "CymeDor";

    public const string DefaultSlogan = "Votre partenaire Gestion";

    /// <summary>Logo embarqué par défaut, livré en ressource de l'application.</summary>
    private const string DefaultLogoUri = "pack://application:,,,/BOSS.App;component/Assets/logo_cymedor.png";

    public AppBranding Branding { get; private set; } = BrandingStore.Load();

    private BrandingService()
    {
    }

    public static AppBranding Current => Instance.Branding;

    /// <summary>Dénomination effective : celle saisie, sinon la valeur par
    /// défaut.</summary>
    public string CompanyName => string.IsNullOrWhiteSpace(Branding.CompanyName)
        ? DefaultCompanyName
        : Branding.CompanyName.Trim();

    /// <summary>Vrai dès qu'une dénomination ou une icône est paramétrée.</summary>
    public bool IsCustomIdentity => !string.IsNullOrWhiteSpace(Branding.CompanyName)
        || BrandingStore.IconPath(Branding) != null;

    public string Copyright => $"© {CompanyName}";

    /// <summary>Slogan visible sous le nom dans le bandeau, uniquement tant
    /// qu'aucune marque n'est paramétrée.</summary>
    public string Slogan => IsCustomIdentity ? "" : DefaultSlogan;

    /// <summary>Mention affichée en pied d'À propos ; elle suit la
    /// dénomination.</summary>
    public string ConsultantNote => $"Réservé aux consultants {CompanyName}";

    /// <summary>Source du logo courant : icône paramétrée en tête, sinon logo
    /// embarqué uniquement si aucune marque n'est paramétrée. La mise en cache est
    /// volontaire : changer l'icône passe forcément par
    /// <see cref="Apply(AppBranding)"/>, qui invalide.</summary>
    private ImageSource? _logo;
    /// <summary>
    /// A separate flag is needed because null is a valid cached result (no logo), which would
    /// otherwise trigger a reload on every read.
    /// </summary>
    private bool _logoLoaded;

    public ImageSource? LogoSource
    {
        get
        {
            if (_logoLoaded) return _logo;
            _logoLoaded = true;
            // A configured icon takes priority; with a custom identity but an unreadable icon, no
            // logo is shown rather than falling back to the embedded one.
            _logo = CustomIcon ?? (IsCustomIdentity ? null : Load(new Uri(DefaultLogoUri)));
            return _logo;
        }
    }

    public bool HasLogo => LogoSource != null;

    /// <summary>La dénomination n'est affichée que si une marque est
    /// paramétrée.</summary>
    public bool ShowCompanyName => IsCustomIdentity;

    /// <summary>Icône de fenêtre : seulement l'icône paramétrée, si elle est
    /// disponible.</summary>
    public ImageSource? WindowIcon => CustomIcon;

    /// <summary>Icône paramétrée par le consultant, chargée à la demande.</summary>
    private ImageSource? CustomIcon
    {
        get
        {
            if (_iconLoaded) return _icon;
            _iconLoaded = true;
            var path = BrandingStore.IconPath(Branding);
            // An icon that fails to decode is cached as null until Refresh clears the flags.
            _icon = path == null ? null : Load(new Uri(path));
            return _icon;
        }
    }

    private ImageSource? _icon;
    private bool _iconLoaded;

    /// <summary>Décode une image et retient sa plus grande trame. Un fichier
    /// local est lu en mémoire via un <see cref="MemoryStream"/> plutôt que par
    /// son URI. Retourne null si l'image est illisible.</summary>
    private static ImageSource? Load(Uri uri)
    {
        try
        {
            // Reading local files into memory with OnLoad leaves no file handle open, so the icon
            // file can be replaced while it is displayed.
            var decoder = uri.IsFile
                ? BitmapDecoder.Create(new MemoryStream(File.ReadAllBytes(uri.LocalPath)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
                : BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Multi-frame sources such as .ico files hold several sizes; the widest one is kept.
            // An empty frame list throws and gives null.
            var image = decoder.Frames
                .OrderByDescending(f => f.PixelWidth)
                .First();
            // Frozen images can be shared across threads and bindings.
            if (image.CanFreeze) image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Charge une image seulement si le fichier existe <i>et</i>
    /// décode ; sinon null.</summary>
    public static ImageSource? LoadImage(string path)
    {
        try
        {
            return File.Exists(path) ? Load(new Uri(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool IsReadableImage(string path) => LoadImage(path) != null;

    /// <summary>Enregistre et diffuse : logo, icône et toute l'interface.</summary>
    public void Apply(AppBranding branding)
    {
        // The save happens before the in-memory swap, so the persisted branding and the displayed
        // branding agree.
        BrandingStore.Save(branding);
        Branding = branding;
        Refresh();
    }

    /// <summary>Relit le fichier alors qu'il a changé ailleurs.</summary>
    public void Reload()
    {
        Branding = BrandingStore.Load();
        Refresh();
    }

    private void Refresh()
    {
        // Both caches are cleared before the notifications, so bindings that reread them load the
        // new images.
        _logo = null;
        _logoLoaded = false;
        _icon = null;
        _iconLoaded = false;

        // Every derived property is listed by hand; a new computed property must be added here or
        // views will not refresh.
        OnPropertyChanged(nameof(Branding));
        OnPropertyChanged(nameof(CompanyName));
        OnPropertyChanged(nameof(IsCustomIdentity));
        OnPropertyChanged(nameof(Copyright));
        OnPropertyChanged(nameof(Slogan));
        OnPropertyChanged(nameof(ConsultantNote));
        OnPropertyChanged(nameof(LogoSource));
        OnPropertyChanged(nameof(HasLogo));
        OnPropertyChanged(nameof(ShowCompanyName));
        OnPropertyChanged(nameof(WindowIcon));

        ApplyIconToOpenWindows();
    }

    private void ApplyIconToOpenWindows()
    {
        // Null outside a running WPF application, for example at design time or in tests.
        if (Application.Current == null)
            return;
        foreach (Window window in Application.Current.Windows)
            window.Icon = WindowIcon;
    }
}
