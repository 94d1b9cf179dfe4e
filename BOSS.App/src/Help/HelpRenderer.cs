using System.Windows;
using System.Windows.Controls;

namespace BOSS.App.Help;

/// <summary>
/// Met en forme le texte d'une aide : une ligne vide sépare les paragraphes, une ligne commençant
/// par « - » ouvre une puce, une ligne en retrait prolonge le bloc précédent.
/// </summary>
public static class HelpRenderer
{
    public static void Render(Panel panel, string body)
    {
        panel.Children.Clear();
        TextBlock? current = null;
        foreach (var raw in body.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) { current = null; continue; }
            bool bullet = line.StartsWith("- ");
            if (current != null && !bullet && (char.IsWhiteSpace(raw[0]) || current.Tag is null))
            {
                current.Text += (char.IsWhiteSpace(raw[0]) ? "\n" : " ") + line.Trim();
                continue;
            }
            current = new TextBlock
            {
                Text = bullet ? "•  " + line[2..] : line,
                Tag = bullet ? "puce" : null,
                TextWrapping = TextWrapping.Wrap,
                Margin = bullet ? new Thickness(12, 0, 0, 6) : new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(current);
        }
    }
}
