namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// What CheckSetup found: the Lightroom executable (null when missing) and the folder the
/// Ralrivo plug-in is prepared in.
/// </summary>
public sealed record LightroomPreviewSetup(
    LightroomPreviewSetupStatus Status,
    string? LightroomPath,
    string PluginFolderPath);

/// <summary>
/// Stage is "opening" or "switching" while Lightroom opens the catalog, then "building" and "done".
/// </summary>
public sealed record LightroomPreviewProgress(
    string Stage,
    string CatalogPath,
    int StandardCount,
    int SmartCount,
    int Total);

public sealed record LightroomPreviewResult(
    string CatalogPath,
    int StandardCount,
    int SmartCount,
    bool Succeeded,
    string Error = "");

public sealed record LightroomExportProgress(
    string Stage,
    string CatalogPath,
    int ExportedCount,
    int Total);

public sealed record LightroomExportResult(
    string CatalogPath,
    string OutputFolder,
    int ExportedCount,
    bool Succeeded,
    string Error = "");

/// <summary>
/// The service's leave to build previews for one catalog.
/// </summary>
public sealed record LightroomPreviewPermit(string CatalogPath, string PermitId, DateTimeOffset ExpiresAtUtc);

/// <summary>
/// The account's Lightroom plan as the Ralrivo service reports it.
/// </summary>
public sealed record RalrivoLightroomAccess(bool IsActive, string Plan, string Status, DateTimeOffset? CurrentPeriodEndUtc);
