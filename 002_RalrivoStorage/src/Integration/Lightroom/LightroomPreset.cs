namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// A Lightroom develop preset read from its file; None applies no develop settings.
/// </summary>
public sealed record LightroomPreset(string Name, IReadOnlyDictionary<string, string> Settings)
{
    public static LightroomPreset None { get; } = new(string.Empty, new Dictionary<string, string>());

    public bool IsEmpty => Settings.Count == 0;

    /// <summary>
    /// An empty path means no preset.
    /// </summary>
    public static LightroomPreset Load(string path) => throw new NotImplementedException();
}
