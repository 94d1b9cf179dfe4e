using System.Windows;

namespace BOSS.App.Help;

/// <summary>Fenêtre modale affichant l'aide d'une fonction (touche F1).</summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// topic must not be null; Get always returns one of the Topics values.
    /// </summary>
    public HelpWindow(HelpTopic topic)
    {
        // Creates lblTitle and content, which are null before this call.
        InitializeComponent();

        Title = "Aide — " + topic.Title;
        lblTitle.Text = topic.Title;
        HelpRenderer.Render(content, topic.Body);
    }

    /// <summary>Affiche l'aide de <paramref name="helpKey"/> au-dessus de <paramref name="owner"/>.</summary>
    public static void Show(string helpKey, Window owner)
    {
        var topic = HelpTopics.Get(helpKey);
        // Owner is set before ShowDialog so that CenterOwner centers the window on it.
        var win = new HelpWindow(topic) { Owner = owner };
        win.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
