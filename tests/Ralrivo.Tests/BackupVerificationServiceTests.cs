/*
 * Builds a workspace tree and a backup tree that differ in each way BackupVerificationService
 * reports. It runs one photo pair through VerifyAsync, then checks the sorted difference list, the
 * file counts and the stream of progress reports. Files are matched by their path relative to each
 * root, so both trees share the same day subfolder.
 */
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

public class BackupVerificationServiceTests
{
    [Fact]
    public async Task FindsEachKindOfDifferenceByRelativePath()
    {
        using var temp = new TempFolder();
        // Writes one relative file into both trees: equal bodies match, different lengths give
        // SizeMismatch, and equal lengths with different bytes give ContentMismatch.
        void Both(string name, string workspace, string backup)
        {
            TestMedia.WriteFile(temp.Combine("ws", "day", name), workspace);
            TestMedia.WriteFile(temp.Combine("bk", "day", name), backup);
        }
        Both("same.jpg", "picture", "picture");
        Both("size.jpg", "picture", "pic");
        Both("content.jpg", "picture", "pictuRE");
        // clip.mp4 differs in length yet shows up in no difference and no count, because the pair
        // is for photos.
        Both("clip.mp4", "video", "other video");
        TestMedia.WriteFile(temp.Combine("ws", "day", "missing.jpg"), "picture");
        TestMedia.WriteFile(temp.Combine("bk", "day", "extra.jpg"), "picture");
        // Files under a Lightroom Catalog folder are left out of the workspace, so this one adds
        // no difference.
        TestMedia.WriteFile(temp.Combine("ws", "day", "Lightroom Catalog", "preview.jpg"), "not imported");
        // A link to nothing lists as a file of the same length ("abc" is three bytes) but can't be read.
        TestMedia.WriteFile(temp.Combine("ws", "day", "unreadable.jpg"), "abc");
        File.CreateSymbolicLink(temp.Combine("bk", "day", "unreadable.jpg"), "zzz");
        var reports = new List<BackupVerificationProgress>();

        var result = await new BackupVerificationService().VerifyAsync(
            new BackupVerificationRequest { Pairs = [new(MediaFileKind.Photo, temp.Combine("ws"), temp.Combine("bk"))] },
            new SyncProgress<BackupVerificationProgress>(reports.Add));

        Assert.Equal(
            [
                ("content.jpg", BackupDifferenceKind.ContentMismatch), ("extra.jpg", BackupDifferenceKind.ExtraInBackup),
                ("missing.jpg", BackupDifferenceKind.MissingFromBackup), ("size.jpg", BackupDifferenceKind.SizeMismatch),
                ("unreadable.jpg", BackupDifferenceKind.ReadError)
            ],
            result.Differences.Select(difference => (Path.GetFileName(difference.RelativePath), difference.DifferenceKind)));
        // Five photos on each side once the video and the catalog preview are left out; only
        // same.jpg matches on both size and content.
        Assert.Equal((5, 5, 1), (result.WorkspaceFileCount, result.BackupFileCount, result.MatchedFileCount));
        // Total is the six distinct relative paths across both trees: one report at 0 plus one
        // after each path gives seven reports.
        Assert.Equal(Enumerable.Range(0, 7), reports.Select(report => report.Processed));
        Assert.All(reports, report => Assert.Equal(6, report.Total));
    }
}
