/*
 * Carries one photo's catalog entry as an immutable positional record, grouping file location and
 * timestamps, dimensions, development settings and camera data; the four exposure values are
 * nullable.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// Record equality compares DescriptiveXmp by array reference, not by its bytes.
/// </summary>
public sealed record LightroomCatalogPhoto(
    string RelativeDirectory,
    string FileName,
    string OriginalFileName,
    string Format,
    DateTime CaptureTime,
    long Length,
    DateTime LastWriteTimeUtc,
    DateTime SynchronizedTimeUtc,
    string SidecarExtension,
    int Width,
    int Height,
    string Orientation,
    byte[] DescriptiveXmp,
    string DevelopText,
    string ProcessVersion,
    string WhiteBalance,
    bool Grayscale,
    bool HasAdjustments,
    double LensProfileEnable,
    double AutoLateralCA,
    string CameraModel,
    string CameraSerial,
    string Lens,
    double? Iso,
    double? FocalLength,
    double? Aperture,
    double? ShutterSpeed);
