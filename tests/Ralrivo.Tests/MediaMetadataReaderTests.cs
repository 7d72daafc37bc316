using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

public class MediaMetadataReaderTests
{
    [Fact]
    public void CaptureTimeComesFromExifElseFromTheFileTime()
    {
        using var temp = new TempFolder();
        var photo = TestMedia.WriteJpeg(temp.Combine("a.jpg"), new DateTime(2024, 5, 6, 7, 8, 9));
        var audio = TestMedia.WriteFile(temp.Combine("b.wav"), "RIFF", new DateTime(2023, 1, 2, 3, 4, 5));
        var reader = new MediaMetadataReader();

        var fromExif = reader.Read(photo, MediaFileKind.Photo);
        var fromFile = reader.Read(audio, MediaFileKind.Audio);

        Assert.Equal((new DateTime(2024, 5, 6, 7, 8, 9), CaptureTimeSource.EmbeddedMetadata), (fromExif.CaptureTime, fromExif.CaptureTimeSource));
        Assert.Equal((new DateTime(2023, 1, 2, 3, 4, 5), CaptureTimeSource.FileSystemFallback), (fromFile.CaptureTime, fromFile.CaptureTimeSource));
    }
}
