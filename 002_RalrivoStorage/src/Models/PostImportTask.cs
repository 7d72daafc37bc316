namespace Ralrivo.Storage.Models;

public sealed record PostImportTask(
    int Sequence,
    PostImportTaskKind Kind,
    string FolderPath)
{
    public PostImportTaskStatus Status { get; init; }

    public string Error { get; init; } = "";

    public int StandardCount { get; init; }

    public int SmartCount { get; init; }

    public int PhotoCount { get; init; }

    public int ExportedCount { get; init; }

    /// <summary>
    /// Failed and every other status besides Waiting or Running count as finished.
    /// </summary>
    public bool IsFinished => Status is not (PostImportTaskStatus.Waiting or PostImportTaskStatus.Running);
}
