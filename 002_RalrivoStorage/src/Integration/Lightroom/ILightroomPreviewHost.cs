/*
 * Internal abstraction over the local Lightroom process: find it, check whether it is running, and
 * start it with a catalog.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

internal interface ILightroomPreviewHost
{
    string? FindExecutable();

    bool IsRunning();

    void Start(string catalogPath);
}
