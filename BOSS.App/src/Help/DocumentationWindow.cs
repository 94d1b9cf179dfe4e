using System.Windows;
using System.Windows.Controls;

namespace BOSS.App.Help;

/// <summary>Documentation complète : table des matières par section, et l'aide de l'entrée choisie.</summary>
public sealed class DocumentationWindow : Window
{
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _content = new();

    private DocumentationWindow()
    {
        Title = "Documentation BOSS";
        Width = 960;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var toc = new TreeView { Margin = new Thickness(0, 0, 12, 0) };
        // GroupBy keeps the sections in the order of their first entry, and the entries in their
        // listed order.
        foreach (var section in HelpTopics.Entries.GroupBy(e => e.Section))
        {
            var node = new TreeViewItem { Header = section.Key, IsExpanded = true };
            foreach (var entry in section)
                node.Items.Add(new TreeViewItem { Header = entry.Topic.Title, Tag = entry });
            toc.Items.Add(node);
        }
        toc.SelectedItemChanged += (_, e) =>
        {
            // Section nodes carry no Tag, so selecting one keeps the current topic shown.
            if (e.NewValue is TreeViewItem { Tag: HelpEntry entry }) ShowTopic(entry.Topic);
        };

        var right = new DockPanel();
        // The title is added first so the scroll viewer, as the last child, fills the rest.
        DockPanel.SetDock(_title, Dock.Top);
        right.Children.Add(_title);
        right.Children.Add(new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var grid = new Grid { Margin = new Thickness(12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(toc);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Content = grid;

        // A topic is shown before anything is selected in the tree.
        ShowTopic(HelpTopics.Get(HelpTopics.DefaultKey));
    }

    private void ShowTopic(HelpTopic topic)
    {
        _title.Text = topic.Title;
        HelpRenderer.Render(_content, topic.Body);
    }

    public static void Show(Window? owner) => new DocumentationWindow { Owner = owner }.Show();
}
