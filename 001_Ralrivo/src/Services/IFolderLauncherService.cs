/*
 * Opens either a local folder path or a network location given as a string.
 */
namespace Ralrivo.Services;

public interface IFolderLauncherService
{
    void OpenFolder(string folderPath);
    void OpenNetworkLocation(string location);
}
