/*
 * Thin wrappers over message boxes, file, folder and input pickers and the application's own
 * windows, each shown modally over the same owner. Owner is re-evaluated on every call: the active
 * window first, otherwise the main window. Pickers return the chosen path, or null on cancel.
 * Confirm and the settings windows return true only on an explicit acceptance, and AskCredentials
 * returns null unless the credentials window accepts.
 */
using System.Linq;
using System.Windows;
using BOSS.App.Help;
using BOSS.App.Views;
using Microsoft.Win32;

namespace BOSS.App.Infrastructure;

/// <summary>
/// Boîtes de dialogue standard (MessageBox, OpenFileDialog, InputBox...).
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// When the application is in the background no window is active, so dialogs attach to the main
    /// window; both can be null outside a running WPF application.
    /// </summary>
    private static Window? Owner => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                                    ?? Application.Current?.MainWindow;

    public static void Info(string message, string title = "BOSS") =>
        MessageBox.Show(Owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Warn(string message, string title = "BOSS") =>
        MessageBox.Show(Owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Error(string message, string title = "BOSS") =>
        MessageBox.Show(Owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static bool Confirm(string message, string title = "BOSS") =>
        MessageBox.Show(Owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static string? OpenFile(string filter, string title = "Ouvrir")
    {
        var dlg = new OpenFileDialog { Filter = filter, Title = title };
        // ShowDialog returns a nullable bool and only true counts as a choice, so both false and
        // null give null.
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    public static string? SaveFile(string filter, string defaultExt, string title = "Enregistrer")
    {
        var dlg = new SaveFileDialog { Filter = filter, DefaultExt = defaultExt, Title = title };
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    public static string? PickFolder(string title = "Choisir un dossier")
    {
        var dlg = new OpenFolderDialog { Title = title };
        return dlg.ShowDialog(Owner) == true ? dlg.FolderName : null;
    }

    /// <summary>
    /// The Visual Basic InputBox returns an empty string when cancelled, so a cancel and an empty
    /// entry cannot be told apart here.
    /// </summary>
    public static string? Input(string prompt, string title, string defaultValue = "") =>
        Microsoft.VisualBasic.Interaction.InputBox(prompt, title, defaultValue);

    public static bool ShowSettings()
    {
        var dlg = new ParametresWindow { Owner = Owner };
        // True only when the window set its DialogResult to true; closing it any other way returns
        // false.
        return dlg.ShowDialog() == true;
    }

    public static bool ShowPersonnalisation()
    {
        var dlg = new PersonnalisationWindow { Owner = Owner };
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// Demande un couple compte SQL/mot de passe. Ne renvoie rien si l'utilisateur
    /// annule.
    /// </summary>
    public static (string User, string Password)? AskCredentials(string? defaultUser)
    {
        var dlg = new CredentialsWindow(defaultUser) { Owner = Owner };
        return dlg.ShowDialog() == true ? (dlg.User, dlg.Password) : null;
    }

    /// <summary>Ouvre l'aide de l'écran <paramref name="helpKey"/> (F1 / bouton).</summary>
    public static void ShowHelp(string helpKey) => HelpWindow.Show(helpKey, Owner);

    /// <summary>Ouvre la documentation produit complète (menu Aide).</summary>
    public static void ShowDocumentation() => DocumentationWindow.Show(Owner);

    public static void ShowAbout() => AboutWindow.Show(Owner);
}
