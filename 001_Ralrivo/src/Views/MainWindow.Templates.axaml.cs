using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Ralrivo.ViewModels;

namespace Ralrivo.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The item templates MainWindow.axaml reaches through x:Static; each builds its rows with the
    /// code-behind builders, so the rows look the same wherever a list shows them.
    /// </summary>
    public static IDataTemplate FolderItemTemplate { get; } =
        new FuncDataTemplate<StorageDeviceItemViewModel>((_, _) => BuildFolderItem());

    public static IDataTemplate ImportResultGroupTemplate { get; } =
        new FuncDataTemplate<ImportFolderGroupViewModel>((_, _) => BuildImportResultGroup());

    public static IDataTemplate EntryItemTemplate { get; } =
        new FuncDataTemplate<PostImportTaskItemViewModel>((_, _) => BuildEntryItem());
}
