using Ralrivo.Services;
using Ralrivo.Storage.Models;

namespace Ralrivo.ViewModels;

/// <summary>
/// The media found on one import source, updated as the source scan reports counts.
/// </summary>
public sealed class SourceMediaSummaryItemViewModel(string sourceRootPath, string volumeLabel = "") : ViewModelBase
{
    private SourceMediaSummary _summary = new(sourceRootPath, 0, 0, 0, 0);

    public string SourceRootPath { get; } = sourceRootPath;

    /// <summary>
    /// A source without a volume label shows its root path.
    /// </summary>
    public string DisplayName { get; } = string.IsNullOrWhiteSpace(volumeLabel) ? sourceRootPath : volumeLabel;

    public int PhotoCount => _summary.PhotoCount;

    public int VideoCount => _summary.VideoCount;

    public int AudioCount => _summary.AudioCount;

    public string TotalSizeText => MainWindowViewModel.FormatBytes(_summary.PhotoBytes + _summary.VideoBytes + _summary.AudioBytes);

    public void Update(SourceMediaSummary summary)
    {
        _summary = summary;
        OnPropertyChanged(nameof(PhotoCount));
        OnPropertyChanged(nameof(VideoCount));
        OnPropertyChanged(nameof(AudioCount));
        OnPropertyChanged(nameof(TotalSizeText));
    }

    /// <summary>
    /// Nothing here is worded; the row's labels are resources.
    /// </summary>
    public void RefreshLocalization()
    {
    }
}
