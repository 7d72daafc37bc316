/*
 * Builds, in code and with no XAML, the controls that show import results. Each folder gets a
 * collapsible group: its header holds a source tag, the folder path, an open-folder button and
 * four count badges, and its body lists one row per imported file. The methods keep no state and
 * only build controls. Every value comes from a binding by property name that resolves against the
 * DataContext when the control receives it. A misspelt or renamed path gives an empty or default
 * value at runtime rather than a compile error.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;
using Ralrivo.ViewModels;

namespace Ralrivo.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns an Expander for one group. Its DataContext must provide IsExpanded, SourceLabel,
    /// FolderPath, OpenFolderCommand, the four Has…/…CountText pairs and Items.
    /// </summary>
    private static Control BuildImportResultGroup()
    {
        var expander = new Expander
        {
            Background = new ImmutableSolidColorBrush(0xFF222222),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // TwoWay lets the user's clicks update the view model's IsExpanded, and lets the view
        // model open or close the group itself.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded", BindingMode.TwoWay));

        // The source tag and the actions column size to their content. The path column takes
        // whatever width is left, so the path is the only part that gets trimmed when the window
        // is narrow.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(6, 8, 8, 8)
        };

        var sourceText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF6FA9E8),
            FontSize = 9,
            FontWeight = FontWeight.Bold
        };
        sourceText.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
        header.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF303943),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = sourceText
        });

        var pathText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFE2E2E2),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        pathText.Classes.Add("path");
        Grid.SetColumn(pathText, 1);
        pathText.Bind(TextBlock.TextProperty, new Binding("FolderPath"));
        // The text may be cut with an ellipsis, so the tooltip carries the whole folder path.
        pathText.Bind(ToolTip.TipProperty, new Binding("FolderPath"));
        header.Children.Add(pathText);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 7
        };
        Grid.SetColumn(actions, 2);

        // The icon comes from inline path data, scaled by the Viewbox to 17×17 whatever the data's
        // own coordinate size.
        var openFolderButton = new Button
        {
            Content = new Viewbox
            {
                Width = 17,
                Height = 17,
                Child = new Path
                {
                    Fill = new ImmutableSolidColorBrush(0xFFD59A63),
                    Data = Geometry.Parse("M10,4 H4 C2.9,4 2,4.9 2,6 V18 C2,19.1 2.9,20 4,20 H20 C21.1,20 22,19.1 22,18 V8 C22,6.9 21.1,6 20,6 H12 Z")
                }
            }
        };
        openFolderButton.Classes.Add("folderIcon");
        openFolderButton.Bind(Button.CommandProperty, new Binding("OpenFolderCommand"));
        // The tooltip is read from a resource by key, as an observable, so it follows later
        // changes to that resource instead of being read once.
        openFolderButton.Bind(ToolTip.TipProperty, openFolderButton.GetResourceObservable("OpenFolderTooltip"));
        actions.Children.Add(openFolderButton);

        // The badges appear in this fixed order. Each one is visible only while its Has… flag is
        // true, and an invisible badge takes no space, so the remaining badges close up.
        actions.Children.Add(CreateCountBadge("HasImported", "ImportedCountText", 0xFF303943, 0xFF6FA9E8));
        actions.Children.Add(CreateCountBadge("HasDuplicates", "DuplicatesCountText", 0xFF42372D, 0xFFD59A63));
        actions.Children.Add(CreateCountBadge("HasRenamed", "RenamedCountText", 0xFF42372D, 0xFFB698D8));
        actions.Children.Add(CreateCountBadge("HasSkipped", "SkippedCountText", 0xFF353535, 0xFFC8C8C8));
        header.Children.Add(actions);

        expander.Header = header;

        var content = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(26, 0, 6, 6)
        };
        // The template ignores the item it is given and builds a fresh row each time. The row gets
        // its values through bindings on the item's DataContext, and the template applies only to
        // ImportResultItemViewModel items.
        var items = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ImportResultItemViewModel>((_, _) => BuildImportResultItem())
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        content.Children.Add(items);

        expander.Content = content;
        return expander;
    }

    /// <summary>
    /// Takes a visibility binding path, a text binding path and two colours as ARGB values. For
    /// example, 0xFF303943 has alpha FF and is fully opaque.
    /// </summary>
    private static Border CreateCountBadge(string visibilityPath, string textPath, uint background, uint foreground)
    {
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(foreground),
            FontSize = 11,
            FontWeight = FontWeight.Bold
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(background),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 2, 7, 2),
            Child = text
        };
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return badge;
    }

    /// <summary>
    /// Builds one imported file inside a group: kind, file name (full path in the tooltip), capture
    /// time and size, the status in its own colour, and the message below when there is one.
    /// </summary>
    private static Control BuildImportResultItem()
    {
        // The first row holds kind, name, time and size, and status, with only the name column
        // stretching. The second row holds the optional message.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 2,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var kindText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFB8B8B8),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        kindText.Bind(TextBlock.TextProperty, new Binding("KindText"));
        grid.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF303030),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            MinWidth = 44,
            VerticalAlignment = VerticalAlignment.Center,
            Child = kindText
        });

        var nameText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFE2E2E2),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        nameText.Bind(ToolTip.TipProperty, new Binding("FilePath"));
        grid.Children.Add(nameText);

        var timeAndSize = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF9A9A9A),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(timeAndSize, 2);
        // Joins the two bound strings with a middle dot. For example, CaptureTimeText "A" and
        // SizeText "B" display as "A · B".
        timeAndSize.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} · {1}",
            Bindings = { new Binding("CaptureTimeText"), new Binding("SizeText") }
        });
        grid.Children.Add(timeAndSize);

        var status = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 3);
        // The brush comes from the view model, so the status colour changes without new styles
        // here.
        status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        grid.Children.Add(status);

        var message = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(message, 1);
        // Starting at column 1 and spanning 3 covers the name, time and size, and status columns.
        // The message therefore lines up under the file name and never under the kind tag.
        Grid.SetColumn(message, 1);
        Grid.SetColumnSpan(message, 3);
        // When HasMessage is false the message is hidden and takes no space, so the Auto-height
        // second row collapses to nothing.
        message.Bind(Visual.IsVisibleProperty, new Binding("HasMessage"));
        // The message uses the same brush as the status, so both are shown in the status's colour.
        message.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        grid.Children.Add(message);

        return grid;
    }
}
