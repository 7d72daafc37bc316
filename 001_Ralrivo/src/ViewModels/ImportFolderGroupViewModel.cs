using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Ralrivo.Services;
using Ralrivo.Storage.Models;

namespace Ralrivo.ViewModels;

/// <summary>
/// The files of one import that landed in one folder, either a workspace folder or (isBackupGroup)
/// a backup folder. MainWindow.BuildImportResultGroup binds the header members and Items.
/// A backup group counts each file by its backup status, a workspace group by its import status.
/// </summary>
public sealed class ImportFolderGroupViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly bool _isBackupGroup;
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
        Folder = folder;
        Items = files
            .Select(file => new ImportResultItemViewModel(file, localization, isBackupGroup))
            .ToArray();
        OpenFolderCommand = new RelayCommand(() => openFolder(Folder), () => !string.IsNullOrWhiteSpace(Folder));

        ImportedCount = Items.Count(item => item.Status == ImportFileStatus.Copied && !item.IsRenamed);
        RenamedCount = Items.Count(item => item.Status == ImportFileStatus.Copied && item.IsRenamed);
        DuplicatesCount = Items.Count(item => item.Status == ImportFileStatus.AlreadyExists);
        SkippedCount = Items.Count(item => item.Status == ImportFileStatus.Failed);
    }

    public string Folder { get; }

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
    public string FolderPath => string.IsNullOrWhiteSpace(Folder) ? _localization.Get("ImportGroupNoFolder") : Folder;

    public int ImportedCount { get; }

    public int DuplicatesCount { get; }

    public int RenamedCount { get; }

    public int SkippedCount { get; }

    public bool HasImported => ImportedCount > 0;

    public bool HasDuplicates => DuplicatesCount > 0;

    public bool HasRenamed => RenamedCount > 0;

    public bool HasSkipped => SkippedCount > 0;

    public string ImportedCountText => _localization.Format("ImportGroupImportedCount", ImportedCount);

    public string DuplicatesCountText => _localization.Format("ImportGroupDuplicatesCount", DuplicatesCount);

    public string RenamedCountText => _localization.Format("ImportGroupRenamedCount", RenamedCount);

    public string SkippedCountText => _localization.Format("ImportGroupSkippedCount", SkippedCount);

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
        Message = isBackup ? file.BackupMessage : file.Message;
        IsRenamed = Status == ImportFileStatus.Copied
            && !string.IsNullOrEmpty(FilePath)
            && !string.Equals(System.IO.Path.GetFileName(FilePath), System.IO.Path.GetFileName(file.SourcePath), StringComparison.Ordinal);
    }

    public ImportFileResult File { get; }

    public ImportFileStatus Status { get; }

    public bool IsRenamed { get; }

    /// <summary>
    /// The name the file has in its folder (after any rename).
    /// </summary>
    public string FileName => string.IsNullOrEmpty(FilePath) ? File.FileName : System.IO.Path.GetFileName(FilePath);

    public string FilePath { get; }

    public string SourcePath => File.SourcePath;

    public string Message { get; }

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    public string KindText => _localization.Get(File.Kind switch
    {
        MediaFileKind.Photo => "KindPhoto",
        MediaFileKind.Audio => "KindAudio",
        MediaFileKind.Video => "KindVideo",
        _ => "KindOther"
    });

    public string SizeText => ByteSizeText.Format(File.Size);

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
