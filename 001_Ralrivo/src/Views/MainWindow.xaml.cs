/*
 * Builds, in code, the visual for one list entry: a bordered grid whose text blocks bind by name
 * to properties of whatever data context the returned control gets. The title and a coloured
 * status share the first row, the path fills the second, and an optional detail line fills the
 * third.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Ralrivo.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call returns a new control tree, so every item gets its own instance; the bindings
        /// resolve only once a data context is set.
        /// </summary>
        private static Control BuildEntryItem()
        {
            var border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF3A3A3A)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 7, 0, 7)
            };

            // The star column gives the title the remaining width to wrap in, while Auto sizes the
            // status column to its text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 3
            };
            border.Child = grid;

            var title = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFE2E2E2)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var status = new TextBlock
            {
                FontSize = 10
            };
            Grid.SetColumn(status, 1);
            status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            grid.Children.Add(status);

            var path = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(path, 1);
            Grid.SetColumnSpan(path, 2);
            path.Classes.Add("path");
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            // The tooltip shows the full path, since character trimming may cut it short with an
            // ellipsis.
            path.Bind(ToolTip.TipProperty, new Binding("Path"));
            grid.Children.Add(path);

            var detail = new TextBlock
            {
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(detail, 2);
            Grid.SetColumnSpan(detail, 2);
            // Row 2 is Auto-sized, so hiding the detail collapses the row.
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
            detail.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            grid.Children.Add(detail);

            return border;
        }
    }
}
