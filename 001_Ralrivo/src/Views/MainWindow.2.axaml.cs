/*
 * Builds in code the row control for one folder entry: a four-column grid holding an initials
 * badge, the name over the path, a details text and an open-folder button. Every text and the
 * button's command are bindings with no source of their own, so they resolve against the data
 * context the row inherits from whatever hosts it. The tooltip text comes from a resource rather
 * than from the data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace Ralrivo.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call builds a new, separate control tree, so it can be used once per list item.
        /// </summary>
        private static Control BuildFolderItem()
        {
            // Column 0 is a fixed 42 pixels for the 36-pixel badge. Column 1 takes all leftover
            // width. Columns 2 and 3 size to their content, so long details text narrows the name
            // column instead of pushing the button out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(42, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            // Badge
            var badgeText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFD59A63),
                FontWeight = FontWeight.Bold,
                FontSize = 11
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Initials"));

            var badge = new Border
            {
                Width = 36,
                Height = 36,
                Background = new ImmutableSolidColorBrush(0xFF303030),
                CornerRadius = new CornerRadius(6),
                Child = badgeText
            };
            // The badge has no column set, so it falls into column 0 by default.
            grid.Children.Add(badge);

            // Name and path
            var info = new StackPanel { Spacing = 2 };
            Grid.SetColumn(info, 1);

            var nameText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontWeight = FontWeight.SemiBold
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The trimming only takes effect because the star column limits the width; a long name
            // ends in an ellipsis instead of overflowing.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(nameText);

            var pathText = new TextBlock();
            // No brush or size is set on this text here, so its look comes only from styles that
            // match the "path" class.
            pathText.Classes.Add("path");
            pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
            info.Children.Add(pathText);

            grid.Children.Add(info);

            // Details
            var detailsText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFB8B8B8),
                FontSize = 11
            };
            Grid.SetColumn(detailsText, 2);
            detailsText.Bind(TextBlock.TextProperty, new Binding("Details"));
            grid.Children.Add(detailsText);

            // Open folder button
            var openButton = new Button();
            Grid.SetColumn(openButton, 3);
            openButton.Classes.Add("folderIcon");
            openButton.Bind(Button.CommandProperty, new Binding("OpenFolderCommand"));
            openButton.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip is bound to an observable of the "OpenFolderTooltip" resource, so it
            // picks up changes to that resource instead of keeping one fixed string.
            openButton.Bind(ToolTip.TipProperty, openButton.GetResourceObservable("OpenFolderTooltip"));

            var icon = new Avalonia.Controls.Shapes.Path
            {
                Fill = new ImmutableSolidColorBrush(0xFFD59A63),
                Data = Geometry.Parse("M10,4 H4 C2.9,4 2,4.9 2,6 V18 C2,19.1 2.9,20 4,20 H20 C21.1,20 22,19.1 22,18 V8 C22,6.9 21.1,6 20,6 H12 Z")
            };
            // The icon path is drawn in roughly a 24-unit space, from 2 to 22, and the Viewbox
            // scales it down to fit 17 by 17 pixels.
            openButton.Content = new Viewbox
            {
                Width = 17,
                Height = 17,
                Child = icon
            };
            grid.Children.Add(openButton);

            return grid;
        }
    }
}
