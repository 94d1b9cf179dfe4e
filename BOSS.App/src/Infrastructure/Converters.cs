using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BOSS.App.Infrastructure;

public sealed class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Non-boolean input, including null, is treated as false and becomes true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : true;

    /// <summary>
    /// Non-boolean input maps back to false.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : false;
}

public sealed class StringToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null, empty and non-string values all collapse the element; whitespace counts as visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Colonne de case à cocher centrée, liée en deux sens à la propriété de la
/// colonne. Un clic sur la case coche et sélectionne aussi la ligne qui la
/// contient. En lecture seule, la case n'est ni cliquable ni focalisable.
/// </summary>
public sealed class DataGridClickCheckBoxColumn : DataGridBoundColumn
{
    /// <summary>
    /// The same element serves for display and editing, so the check box stays live without
    /// entering edit mode.
    /// </summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => Construire();

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => Construire();

    private CheckBox Construire()
    {
        var coche = new CheckBox
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0)
        };
        // A new binding is made from the column's path alone; other settings on the column
        // binding, such as a converter or mode, are not carried over.
        if (Binding is Binding liaison && liaison.Path != null)
        {
            coche.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(liaison.Path.Path)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        }

        if (IsReadOnly)
        {
            coche.IsHitTestVisible = false;
            coche.Focusable = false;
        }
        else
        {
            // `IsReadOnly` est lu sur le DataGrid contenant. `FallbackValue` vaut
            // `true` : si le DataGrid est introuvable, la case reste cliquable.
            coche.SetBinding(UIElement.IsHitTestVisibleProperty, new Binding("IsReadOnly")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) },
                Converter = new InverseBooleanConverter(),
                FallbackValue = true
            });

            // Clicking a check box does not select its row by itself; the row is selected by hand
            // so that commands acting on the selection include it.
            coche.Click += (s, _) =>
            {
                if (s is DependencyObject d && Remonter<DataGridRow>(d) is { } ligne)
                    ligne.IsSelected = true;
            };
        }

        return coche;
    }

    private static T? Remonter<T>(DependencyObject depuis) where T : DependencyObject
    {
        // Remonte l'arbre visuel jusqu'au premier parent du type demandé.
        DependencyObject? courant = depuis;
        // Returns null if no ancestor of type T is found, including when the start element is
        // detached from the tree.
        while (courant != null && courant is not T)
            courant = VisualTreeHelper.GetParent(courant);
        return courant as T;
    }
}
