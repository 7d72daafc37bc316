using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Ralrivo.Services;
using Ralrivo.Storage.Models;

namespace Ralrivo.ViewModels;

/// <summary>
/// The files of one import that landed in one folder, either a workspace folder or (isBackupGroup)
/// a backup folder. MainWindow.BuildImportResultGroup binds the header members and Items.
/// A backup group counts each file by its backup status, a workspace group by its import status.
/// A file copied under a new name counts as renamed rather than imported; a failed file counts as
/// skipped (not imported).
/// </summary>
public sealed class ImportFolderGroupViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly bool _isBackupGroup;
    private readonly string _folder;
    private readonly int _importedCount;
    private readonly int _duplicatesCount;
    private readonly int _renamedCount;
    private readonly int _skippedCount;
    private bool _isExpanded;

    public ImportFolderGroupViewModel(
        string folder,
        IEnumerable<ImportFileResult> files,
        ILocalizationService localization,
        Action<string> openFolder,
        bool isBackupGroup = false)
    {
        _localization = localization;
        _isBackupGroup = isBackupGroup;
        _folder = folder;
        Items = files
            .Select(file => new ImportResultItemViewModel(file, localization, isBackupGroup))
            .ToArray();
        OpenFolderCommand = new RelayCommand(() => openFolder(_folder), () => !string.IsNullOrWhiteSpace(_folder));

        _importedCount = Items.Count(item => item.Status == ImportFileStatus.Copied && !item.IsRenamed);
        _renamedCount = Items.Count(item => item.Status == ImportFileStatus.Copied && item.IsRenamed);
        _duplicatesCount = Items.Count(item => item.Status == ImportFileStatus.AlreadyExists);
        _skippedCount = Items.Count(item => item.Status == ImportFileStatus.Failed);
    }

    public IReadOnlyList<ImportResultItemViewModel> Items { get; }

    public IRelayCommand OpenFolderCommand { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public string SourceLabel => _localization.Get(_isBackupGroup ? "ImportGroupBackupLabel" : "ImportGroupWorkspaceLabel");

    /// <summary>
    /// Files that never got a destination (failed before one was chosen) share a group with no
    /// folder.
    /// </summary>
    public string FolderPath => string.IsNullOrWhiteSpace(_folder) ? _localization.Get("ImportGroupNoFolder") : _folder;

    public bool HasImported => _importedCount > 0;

    public bool HasDuplicates => _duplicatesCount > 0;

    public bool HasRenamed => _renamedCount > 0;

    public bool HasSkipped => _skippedCount > 0;

    public string ImportedCountText => _localization.Format("ImportGroupImportedCount", _importedCount);

    public string DuplicatesCountText => _localization.Format("ImportGroupDuplicatesCount", _duplicatesCount);

    public string RenamedCountText => _localization.Format("ImportGroupRenamedCount", _renamedCount);

    public string SkippedCountText => _localization.Format("ImportGroupSkippedCount", _skippedCount);

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(SourceLabel));
        OnPropertyChanged(nameof(FolderPath));
        OnPropertyChanged(nameof(ImportedCountText));
        OnPropertyChanged(nameof(DuplicatesCountText));
        OnPropertyChanged(nameof(RenamedCountText));
        OnPropertyChanged(nameof(SkippedCountText));
        foreach (var item in Items)
            item.RefreshLocalization();
    }
}

/// <summary>
/// One file in an import result group. Status and path are the backup's in a backup group.
/// A copied file whose name differs from the source name was renamed to avoid a clash.
/// </summary>
public sealed class ImportResultItemViewModel : ViewModelBase
{
    private static readonly IBrush CopiedBrush = new SolidColorBrush(Color.FromRgb(0x79, 0xC5, 0x8A));
    private static readonly IBrush ExistingBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0x9A, 0x63));
    private static readonly IBrush FailedBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0x84, 0x84));
    private readonly ILocalizationService _localization;

    public ImportResultItemViewModel(ImportFileResult file, ILocalizationService localization, bool isBackup)
    {
        File = file;
        _localization = localization;
        Status = isBackup ? file.BackupStatus ?? ImportFileStatus.Failed : file.Status;
        FilePath = isBackup ? file.BackupFilePath : file.DestinationFilePath;
        IsRenamed = Status == ImportFileStatus.Copied
            && !string.IsNullOrEmpty(FilePath)
            && !string.Equals(System.IO.Path.GetFileName(FilePath), System.IO.Path.GetFileName(file.SourcePath), StringComparison.Ordinal);
    }

    private ImportFileResult File { get; }

    public ImportFileStatus Status { get; }

    public bool IsRenamed { get; }

    /// <summary>
    /// The name the file has in its folder (after any rename).
    /// </summary>
    public string FileName => string.IsNullOrEmpty(FilePath) ? File.FileName : System.IO.Path.GetFileName(FilePath);

    public string FilePath { get; }

    public string KindText => _localization.Get(File.Kind switch
    {
        MediaFileKind.Photo => "KindPhoto",
        MediaFileKind.Audio => "KindAudio",
        MediaFileKind.Video => "KindVideo",
        _ => "KindOther"
    });

    public string SizeText => MainWindowViewModel.FormatBytes(File.Size);

    public string CaptureTimeText => File.CaptureTime.ToString("yyyy-MM-dd HH:mm:ss");

    public string StatusText => _localization.Get(IsRenamed ? "ImportItemRenamed" : $"ImportItem{Status}");

    public IBrush StatusBrush => Status switch
    {
        ImportFileStatus.Copied => CopiedBrush,
        ImportFileStatus.AlreadyExists => ExistingBrush,
        _ => FailedBrush
    };

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(StatusText));
    }
}
