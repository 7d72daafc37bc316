using Ralrivo.Services;
using Ralrivo.Storage.Integration;

namespace Ralrivo.ViewModels;

/// <summary>
/// The HootHoot proxy dialog: one option per enum value, named in the current language, with the
/// saved values selected. The caller reads the Selected* values when the dialog is saved.
/// </summary>
public sealed class ProxySettingsWindowViewModel : ViewModelBase
{
    private ProxyCodecOption _selectedCodec;
    private ProxyResolutionOption _selectedResolution;
    private ProxyStorageLocationOption _selectedStorageLocation;

    public ProxySettingsWindowViewModel(
        ILocalizationService localization,
        HootHootProxyCodec codec,
        HootHootProxyResolution resolution,
        HootHootProxyStorageLocation location)
    {
        CodecOptions = Enum.GetValues<HootHootProxyCodec>()
            .Select(value => new ProxyCodecOption(localization.Get($"ProxyCodec{value}"), value))
            .ToArray();
        ResolutionOptions = Enum.GetValues<HootHootProxyResolution>()
            .Select(value => new ProxyResolutionOption(localization.Get($"ProxyResolution{value}"), value))
            .ToArray();
        StorageLocationOptions = Enum.GetValues<HootHootProxyStorageLocation>()
            .Select(value => new ProxyStorageLocationOption(localization.Get($"ProxyStorage{value}"), value))
            .ToArray();
        // A value with no option (not possible after NormalizeWorkflowSettings) selects the first.
        _selectedCodec = CodecOptions.FirstOrDefault(option => option.Value == codec) ?? CodecOptions[0];
        _selectedResolution = ResolutionOptions.FirstOrDefault(option => option.Value == resolution) ?? ResolutionOptions[0];
        _selectedStorageLocation = StorageLocationOptions.FirstOrDefault(option => option.Value == location) ?? StorageLocationOptions[0];
    }

    public IReadOnlyList<ProxyCodecOption> CodecOptions { get; }

    public IReadOnlyList<ProxyResolutionOption> ResolutionOptions { get; }

    public IReadOnlyList<ProxyStorageLocationOption> StorageLocationOptions { get; }

    /// <summary>
    /// A null selection (the list being rebuilt) is ignored, so the caller never reads null.
    /// </summary>
    public ProxyCodecOption SelectedCodec
    {
        get => _selectedCodec;
        set { if (value is not null) SetProperty(ref _selectedCodec, value); }
    }

    public ProxyResolutionOption SelectedResolution
    {
        get => _selectedResolution;
        set { if (value is not null) SetProperty(ref _selectedResolution, value); }
    }

    public ProxyStorageLocationOption SelectedStorageLocation
    {
        get => _selectedStorageLocation;
        set { if (value is not null) SetProperty(ref _selectedStorageLocation, value); }
    }
}
