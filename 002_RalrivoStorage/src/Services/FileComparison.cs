namespace Ralrivo.Storage.Services;

/// <summary>
/// Byte-for-byte comparison of two files, shared by the import (is the file already there?) and
/// the backup check.
/// </summary>
internal static class FileComparison
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Files of different lengths differ without being read.
    /// </summary>
    public static async Task<bool> HaveSameContentAsync(string left, string right, CancellationToken cancellationToken)
    {
        await using var first = new FileStream(left, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var second = new FileStream(right, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (first.Length != second.Length) return false;

        var firstBuffer = new byte[BufferSize];
        var secondBuffer = new byte[BufferSize];
        while (true)
        {
            var read = await first.ReadAtLeastAsync(firstBuffer, BufferSize, throwOnEndOfStream: false, cancellationToken);
            var otherRead = await second.ReadAtLeastAsync(secondBuffer, BufferSize, throwOnEndOfStream: false, cancellationToken);
            if (read != otherRead) return false;
            if (read == 0) return true;
            if (!firstBuffer.AsSpan(0, read).SequenceEqual(secondBuffer.AsSpan(0, otherRead))) return false;
        }
    }
}
