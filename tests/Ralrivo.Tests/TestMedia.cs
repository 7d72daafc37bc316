/*
 * Builds small test media on disk: a JPEG holding a little-endian TIFF/EXIF block with camera
 * make, model, ISO and capture time plus a SOF0 frame header giving its pixel size, and plain text
 * files with an optional last-write time. WriteJpeg lays the TIFF out by computing each offset
 * from the lengths of the parts before it. TempFolder gives each test a fresh unique directory
 * under the system temp path and removes it on Dispose.
 */
using System.Text;

namespace Ralrivo.Tests;

/// <summary>
/// Writes small media files for the tests: a JPEG whose APP1 segment holds EXIF (make, model,
/// capture time, ISO) and whose SOF0 segment holds its size, and a temporary folder that cleans up.
/// </summary>
internal static class TestMedia
{
    public static string WriteJpeg(string path, DateTime captured, string model = "Test Camera", int width = 64, int height = 48, ushort iso = 200)
    {
        // Creates the parent folder first, so callers can point deep into a card layout such as
        // DCIM/100TEST without preparing it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var make = Ascii("Ralrivo Test");
        var modelBytes = Ascii(model);
        var date = Ascii(captured.ToString("yyyy:MM:dd HH:mm:ss"));
        // TIFF layout: header (8), IFD0 with 3 entries (2 + 36 + 4), its strings, then the sub-IFD.
        const int ifd0 = 8;
        // With the default strings, make is 13 bytes and model 12 (each with its NUL), so ifd0Data
        // = 50, subIfd = 75, subIfdData = 105, and the date string (20 bytes) ends the block at
        // 125.
        var ifd0Data = ifd0 + 2 + 3 * 12 + 4;
        var subIfd = ifd0Data + make.Length + modelBytes.Length;
        var subIfdData = subIfd + 2 + 2 * 12 + 4;
        var tiff = new List<byte>();
        // BitConverter writes in the host's byte order, which matches the "II" little-endian
        // marker on little-endian hosts; 42 is the TIFF magic number.
        tiff.AddRange("II"u8.ToArray()); tiff.AddRange(U16(42)); tiff.AddRange(U32(ifd0));
        tiff.AddRange(U16(3));
        tiff.AddRange(Entry(0x010F, 2, make.Length, ifd0Data));
        tiff.AddRange(Entry(0x0110, 2, modelBytes.Length, ifd0Data + make.Length));
        // Tag 0x8769 points to the EXIF sub-IFD, which holds ISO (0x8827, SHORT) and the original
        // capture time (0x9003, ASCII).
        tiff.AddRange(Entry(0x8769, 4, 1, subIfd));
        tiff.AddRange(U32(0));
        tiff.AddRange(make); tiff.AddRange(modelBytes);
        tiff.AddRange(U16(2));
        tiff.AddRange(Entry(0x8827, 3, 1, iso));
        tiff.AddRange(Entry(0x9003, 2, date.Length, subIfdData));
        tiff.AddRange(U32(0));
        tiff.AddRange(date);
        var exif = "Exif\0\0"u8.ToArray().Concat(tiff).ToArray();
        using var stream = File.Create(path);
        stream.Write([0xFF, 0xD8, 0xFF, 0xE1]);
        // A JPEG segment length counts its own two length bytes, hence the +2.
        stream.Write(BigEndian16(exif.Length + 2));
        stream.Write(exif);
        // SOF0 length 11 covers length, precision, height, width, one component and its three
        // bytes; FF D9 then ends the image.
        stream.Write([0xFF, 0xC0, 0x00, 0x0B, 0x08]);
        stream.Write(BigEndian16(height)); stream.Write(BigEndian16(width));
        stream.Write([0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9]);
        return path;
    }

    public static string WriteFile(string path, string content, DateTime? lastWrite = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, content);
        if (lastWrite is { } time) File.SetLastWriteTime(path, time);
        return path;
    }

    /// <summary>
    /// EXIF ASCII values end in a NUL, and the entry counts above include it.
    /// </summary>
    private static byte[] Ascii(string value) => Encoding.ASCII.GetBytes(value + "\0");

    private static byte[] U16(int value) => BitConverter.GetBytes((ushort)value);

    private static byte[] U32(int value) => BitConverter.GetBytes((uint)value);

    private static byte[] BigEndian16(int value) => [(byte)(value >> 8), (byte)value];

    /// <summary>
    /// Values of four bytes or less sit in the entry itself; a SHORT is left-aligned.
    /// </summary>
    private static IEnumerable<byte> Entry(int tag, int type, int count, int valueOrOffset)
        => U16(tag).Concat(U16(type)).Concat(U32(count)).Concat(U32(valueOrOffset));
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The Path initializer runs before this constructor body, so the folder name already exists
    /// here.
    /// </summary>
    public TempFolder() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralrivo-tests", Guid.NewGuid().ToString("N"));

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // Errors from files still held open are swallowed, so a cleanup failure never fails the
        // test.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
