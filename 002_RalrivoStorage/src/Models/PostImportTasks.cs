/*
 * Kinds of follow-up work after an import, and the states each task moves through. All values are
 * implicit.
 */
namespace Ralrivo.Storage.Models;

public enum PostImportTaskKind
{
    CreateCatalog,
    BuildPreviews,
    CreateProxy,
    CreateSmartEdit,
    ExportJpg
}

public enum PostImportTaskStatus
{
    Waiting,
    Running,
    Completed,
    Submitted,
    Failed,
    Skipped,
    Cancelled
}
