/*
 * Stages reported during a smart import. The values follow declaration order, so
 * ReadingCaptureDates is 9, numerically after Completed at 8.
 */
namespace Ralrivo.Storage.Models;

public enum SmartImportPhase
{
    ScanningSource,
    CheckingWorkspaceSpace,
    SearchingExistingFolder,
    DestinationFolderResolved,
    Importing,
    CheckingBackup,
    ImportingBackup,
    FileProcessed,
    Completed,
    ReadingCaptureDates,
    CreatingLightroomCatalog,
    BuildingLightroomPreviews,
    RunningPostImportQueue
}
