using System.Windows;
using System.Windows.Media;
using BOSS.App.Infrastructure;

namespace BOSS.App.Views;

/// <summary>Marque (dénomination, icône) et couleurs de l'interface.</summary>
public partial class PersonnalisationWindow : Window
{
    private static AppSettings Settings => AppSession.Current.Settings;

    public PersonnalisationWindow()
    {
        InitializeComponent();
        var branding = BrandingService.Current;
        txtCompany.Text = branding.CompanyName ?? "";
        txtIcon.Text = branding.IconPath ?? "";
        txtPrimary.Text = Settings.PrimaryColor ?? "";
        txtAccent.Text = Settings.AccentColor ?? "";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (Dialogs.OpenFile("Images (*.png;*.ico;*.jpg;*.bmp)|*.png;*.ico;*.jpg;*.jpeg;*.bmp", "Choisir l'icône") is { } path)
            txtIcon.Text = path;
    }

    private void ClearIcon_Click(object sender, RoutedEventArgs e) => txtIcon.Text = "";

    private static bool IsColor(string text)
    {
        try { ColorConverter.ConvertFromString(text); return true; }
        catch { return false; }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string icon = txtIcon.Text.Trim();
        if (icon.Length > 0 && !BrandingService.IsReadableImage(icon))
        {
            Dialogs.Warn("L'icône choisie n'est pas une image lisible.");
            return;
        }
        string primary = txtPrimary.Text.Trim(), accent = txtAccent.Text.Trim();
        if ((primary.Length > 0 && !IsColor(primary)) || (accent.Length > 0 && !IsColor(accent)))
        {
            Dialogs.Warn("Couleur invalide : indiquez un nom (Navy) ou un code (#1F4E79).");
            return;
        }
        BrandingService.Instance.Apply(new AppBranding
        {
            CompanyName = txtCompany.Text.Trim().Length > 0 ? txtCompany.Text.Trim() : null,
            IconPath = icon.Length > 0 ? icon : null
        });
        Settings.PrimaryColor = primary.Length > 0 ? primary : null;
        Settings.AccentColor = accent.Length > 0 ? accent : null;
        Settings.Save();
        App.ApplyColors(Settings);
        DialogResult = true;
    }
}
