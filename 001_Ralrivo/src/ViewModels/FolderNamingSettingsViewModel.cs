/*
 * Lets a user pick a folder naming preset and optional custom text, and shows a localized option
 * list, a live preview name and an error message for that choice. Changing the option or the text
 * raises change notifications for every derived property, so bound views read the preview and
 * error again. The preview uses a fixed example date, either the one given or today, along with a
 * date three days earlier. RefreshLocalization rebuilds the option labels and keeps the same
 * preset selected.
 */
using Ralrivo.Models;
using Ralrivo.Services;
using Ralrivo.Storage.Services;

namespace Ralrivo.ViewModels;

public sealed class FolderNamingSettingsViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly DateTime _exampleCopyDate;
	private FolderNamingOption _selectedOption;
	private string _customText = string.Empty;

	public FolderNamingSettingsViewModel(ILocalizationService localization, DateTime? exampleCopyDate = null)
	{
		_localization = localization;
		// Only the date part is kept, so the example dates carry no time of day.
		_exampleCopyDate = (exampleCopyDate ?? DateTime.Today).Date;
		Options = CreateOptions();
		_selectedOption = Options[0];
	}

	public IReadOnlyList<FolderNamingOption> Options { get; private set; }

	public FolderNamingOption SelectedOption
	{
		get => _selectedOption;
		set
		{
			// Null is ignored, so SelectedPreset can always read the option's preset.
			if (value is not null && SetProperty(ref _selectedOption, value))
			{
				NotifyPreview();
			}
		}
	}

	public Ralrivo.Storage.Models.FolderNamingPreset SelectedPreset => SelectedOption.Preset;

	public string CustomText
	{
		get => _customText;
		set
		{
			// Null is stored as an empty string, so CustomText is never null.
			if (SetProperty(ref _customText, value ?? string.Empty))
			{
				NotifyPreview();
			}
		}
	}

	public bool UsesCustomText => FolderNaming.UsesCustomText(SelectedPreset);
	public bool HasError => FolderNaming.GetError(SelectedPreset, CustomText) != Ralrivo.Storage.Models.FolderNamingError.None;
	/// <summary>
	/// The resource key is FolderNamingError followed by the error value's name.
	/// </summary>
	public string ErrorText => HasError
		? _localization.Get($"FolderNamingError{FolderNaming.GetError(SelectedPreset, CustomText)}")
		: string.Empty;
	public string Preview => GetPreviewName();
	public string ExampleContext => _localization.Format(
		"FolderNamingExampleContext",
		_exampleCopyDate.ToString("yyyy-MM-dd"),
		_exampleCopyDate.AddDays(-3).ToString("yyyy-MM-dd"));

	public void Load(Ralrivo.Storage.Models.FolderNamingPreset preset, string? customText)
	{
		// A preset with no matching option falls back to the first option.
		SelectedOption = Options.FirstOrDefault(option => option.Preset == preset) ?? Options[0];
		CustomText = customText ?? string.Empty;
	}

	public void RefreshLocalization()
	{
		var selected = SelectedPreset;
		Options = CreateOptions();
		OnPropertyChanged(nameof(Options));
		// Single relies on CreateOptions making one option per enum value.
		SelectedOption = Options.Single(option => option.Preset == selected);
		// Notifies even if the setter raised nothing, because the localized texts changed.
		NotifyPreview();
	}

	private FolderNamingOption[] CreateOptions() => Enum.GetValues<Ralrivo.Storage.Models.FolderNamingPreset>()
		.Select(preset => new FolderNamingOption(
			preset,
			_localization.Get($"FolderNamingPreset{preset}")))
		.ToArray();

	private string GetPreviewName()
	{
		// Blank text is previewed with a localized sample name, so the pattern shows before
		// anything is typed.
		var sample = string.IsNullOrWhiteSpace(CustomText)
			? _localization.Get("FolderNamingSampleName")
			: CustomText;
		return FolderNaming.GetError(SelectedPreset, sample) == Ralrivo.Storage.Models.FolderNamingError.None
			? FolderNaming.Format(SelectedPreset, sample, _exampleCopyDate, _exampleCopyDate.AddDays(-3))
			: _localization.Get("FolderNamingInvalidPreview");
	}

	private void NotifyPreview()
	{
		OnPropertyChanged(nameof(SelectedPreset));
		OnPropertyChanged(nameof(UsesCustomText));
		OnPropertyChanged(nameof(Preview));
		OnPropertyChanged(nameof(ExampleContext));
		OnPropertyChanged(nameof(ErrorText));
		OnPropertyChanged(nameof(HasError));
	}
}
