/*
 * Checks how the storage layer judges a workspace location before use. One test covers folder
 * readiness: a missing folder is made, and failures carry a readable reason. The other covers what
 * is measured on the volume holding a path, and how network locations are recognised.
 */
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

public class WorkspaceAccessTests
{
    [Fact]
    public async Task MissingFolderIsMadeAndWritableElseTheErrorSaysWhy()
    {
        using var temp = new TempFolder();
        var validator = new WorkspaceAccessValidator();
        var folder = temp.Combine("Photos", "Workspace");
        // One plain file serves twice: as a parent that no folder can be created under, and as a
        // path that exists but is not a folder.
        var blocker = TestMedia.WriteFile(temp.Combine("not-a-folder"), "x");

        var ready = await validator.ValidateAsync(folder);
        var blocked = await validator.ValidateAsync(Path.Combine(blocker, "Workspace"));
        var file = await validator.ValidateAsync(blocker);

        Assert.True(ready.IsReady);
        // The missing nested folder now exists, and the readiness check leaves nothing inside it.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        Assert.False(blocked.IsReady);
        Assert.False(blocked.Exists);
        Assert.Contains("could not be created", blocked.ErrorMessage);
        Assert.False(file.IsReady);
        Assert.Contains("not a folder", file.ErrorMessage);
    }

    [Fact]
    public void FreeSpaceAndNetworkChecksLookAtTheVolumeHoldingThePath()
    {
        using var temp = new TempFolder();

        // This path does not exist yet, but its sizes are still read from the drive holding the
        // temp folder.
        var notYetMade = WorkspaceStorageInspector.TryInspect(temp.Combine("later", "Photos"));

        Assert.True(notYetMade?.AvailableBytes > 0);
        Assert.Equal(new DriveInfo(temp.Path).TotalSize, notYetMade!.TotalBytes);
        Assert.Null(WorkspaceStorageInspector.TryInspect(" "));
        Assert.True(NetworkPathDetector.IsNetworkPath(@"\\nas\photos\2024"));
        Assert.True(NetworkPathDetector.IsNetworkPath(@"\\?\UNC\nas\photos"));
        // The extended-length prefix alone does not mark a path as network; the UNC form above
        // does.
        Assert.False(NetworkPathDetector.IsNetworkPath(@"\\?\C:\Photos"));
        Assert.False(NetworkPathDetector.IsNetworkPath(temp.Path));
        Assert.True(NetworkPathDetector.IsNetworkFileSystem("fuse.sshfs"));
        Assert.False(NetworkPathDetector.IsNetworkFileSystem("ext4"));
    }
}
