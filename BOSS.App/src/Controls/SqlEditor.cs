using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BOSS.App.Infrastructure;
using BOSS.App.ViewModels;

namespace BOSS.App.Controls;

/// <summary>
/// Zone de saisie SQL avec complétion : chaque frappe demande les propositions à
/// <see cref="EditeurRequetesViewModel.BuildCompletions"/> ; Entrée ou Tabulation valide, Échap
/// ferme la liste. Tant qu'il est affiché, l'éditeur sert <see cref="QueryEditorBridge.InsertAtCaret"/>.
/// </summary>
public sealed class SqlEditor : TextBox
{
    private readonly ListBox _list = new() { MaxHeight = 220, MinWidth = 260, DisplayMemberPath = nameof(SqlCompletionItem.Display) };
    private readonly Popup _popup;
    /// <summary>
    /// Index where the word being completed starts, as returned by BuildCompletions; Accept
    /// replaces the text from here to the caret.
    /// </summary>
    private int _start;
    /// <summary>
    /// Stops OnTextChanged from reopening the list while Accept rewrites Text.
    /// </summary>
    private bool _inserting;

    public SqlEditor()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        FontFamily = new FontFamily("Consolas");
        FontSize = 13;
        TextWrapping = TextWrapping.NoWrap;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With StaysOpen false, a click elsewhere closes the list.
        _popup = new Popup { Child = _list, PlacementTarget = this, Placement = PlacementMode.Relative, StaysOpen = false };
        _list.MouseDoubleClick += (_, _) => Accept();
        _list.ItemContainerStyle = new Style(typeof(ListBoxItem))
        {
            Setters = { new Setter(ToolTipProperty, new System.Windows.Data.Binding(nameof(SqlCompletionItem.Description))) }
        };
        Loaded += (_, _) => QueryEditorBridge.InsertAtCaret = InsertAtCaret;
        Unloaded += (_, _) => QueryEditorBridge.InsertAtCaret = null;
    }

    private void InsertAtCaret(string text)
    {
        int caret = CaretIndex;
        // Assigning Text moves the caret, so it is put back after the inserted text.
        Text = Text.Insert(caret, text);
        CaretIndex = caret + text.Length;
        Focus();
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // No completions are offered while the text changes without keyboard focus or under
        // another view model.
        if (_inserting || !IsKeyboardFocused || DataContext is not EditeurRequetesViewModel vm) return;
        var (start, items) = vm.BuildCompletions(Text, CaretIndex);
        if (items.Count == 0) { _popup.IsOpen = false; return; }
        _start = start;
        _list.ItemsSource = items;
        _list.SelectedIndex = 0;
        var rect = GetRectFromCharacterIndex(CaretIndex);
        _popup.HorizontalOffset = rect.Left;
        _popup.VerticalOffset = rect.Bottom;
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Handled in the preview phase so Enter and Tab are taken before AcceptsReturn and AcceptsTab
    /// insert them.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (_popup.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Down: _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, _list.Items.Count - 1); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; return;
                case Key.Up: _list.SelectedIndex = Math.Max(_list.SelectedIndex - 1, 0); _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; return;
                case Key.Enter or Key.Tab: Accept(); e.Handled = true; return;
                case Key.Escape: _popup.IsOpen = false; e.Handled = true; return;
            }
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>Remplace le mot en cours par la proposition choisie (une table avec son schéma).</summary>
    private void Accept()
    {
        _popup.IsOpen = false;
        if (_list.SelectedItem is not SqlCompletionItem item) return;
        // Both clamps keep the slices in range if the text shrank; e.g. with _start 10 and caret
        // 7, the text is inserted at 7 without removing anything.
        int caret = Math.Min(CaretIndex, Text.Length);
        int start = Math.Min(_start, caret);
        _inserting = true;
        try
        {
            Text = Text[..start] + item.InsertText + Text[caret..];
            CaretIndex = start + item.InsertText.Length;
        }
        finally { _inserting = false; }
        Focus();
    }
}
