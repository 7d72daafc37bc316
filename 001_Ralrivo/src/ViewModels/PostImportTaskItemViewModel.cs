using Avalonia.Media;
using Ralrivo.Services;
using Ralrivo.Storage.Models;

namespace Ralrivo.ViewModels;

/// <summary>
/// One row of the post-import queue (catalog, previews, export, proxy, smart edit for one folder).
/// The row keeps its view model while Update replaces the task, so bindings stay in place.
/// MainWindow.BuildEntryItem binds Title, StatusText, StatusBrush, Path, HasDetail and Detail.
/// </summary>
public sealed class PostImportTaskItemViewModel : ViewModelBase
{
    private static readonly IBrush WaitingBrush = new SolidColorBrush(Color.FromRgb(0xA8, 0xA8, 0xA8));
    private static readonly IBrush RunningBrush = new SolidColorBrush(Color.FromRgb(0x6F, 0xA9, 0xE8));
    private static readonly IBrush DoneBrush = new SolidColorBrush(Color.FromRgb(0x79, 0xC5, 0x8A));
    private static readonly IBrush FailedBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0x84, 0x84));
    private static readonly IBrush SkippedBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0x9A, 0x63));
    private readonly ILocalizationService _localization;
    private PostImportTask _task;

    public PostImportTaskItemViewModel(PostImportTask task, ILocalizationService localization)
    {
        _task = task;
        _localization = localization;
    }

    public PostImportTask Task => _task;

    public string FolderPath => _task.FolderPath;

    public string Path => _task.FolderPath;

    /// <summary>
    /// The task kind with the folder's name, e.g. "Build Lightroom previews · 2024-05-01 Wedding".
    /// </summary>
    public string Title => _localization.Format(
        $"PostImportTask{_task.Kind}",
        System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(_task.FolderPath)));

    public string StatusText => _localization.Get($"PostImportTaskStatus{_task.Status}");

    public IBrush StatusBrush => _task.Status switch
    {
        PostImportTaskStatus.Running => RunningBrush,
        PostImportTaskStatus.Completed or PostImportTaskStatus.Submitted => DoneBrush,
        PostImportTaskStatus.Failed => FailedBrush,
        PostImportTaskStatus.Skipped or PostImportTaskStatus.Cancelled => SkippedBrush,
        _ => WaitingBrush
    };

    /// <summary>
    /// A failure shows its error; otherwise previews and exports show their counts once they have
    /// any, and other tasks show nothing.
    /// </summary>
    public string Detail => _task switch
    {
        { Status: PostImportTaskStatus.Failed } => _task.Error,
        { Kind: PostImportTaskKind.BuildPreviews } when _task.PhotoCount > 0 || _task.StandardCount + _task.SmartCount > 0 =>
            _localization.Format("PostImportTaskPreviewCounts", _task.StandardCount, _task.SmartCount, _task.PhotoCount),
        { Kind: PostImportTaskKind.ExportJpg } when _task.PhotoCount > 0 || _task.ExportedCount > 0 =>
            _localization.Format("PostImportTaskExportCounts", _task.ExportedCount, _task.PhotoCount),
        _ => string.Empty
    };

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    public void Update(PostImportTask task)
    {
        _task = task;
        RefreshAll();
    }

    public void RefreshLocalization() => RefreshAll();

    private void RefreshAll()
    {
        OnPropertyChanged(nameof(Task));
        OnPropertyChanged(nameof(FolderPath));
        OnPropertyChanged(nameof(Path));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(HasDetail));
    }
}
