/*
 * Turns the main window's workflow-option checkboxes into saved settings through
 * MainWindowViewModel. Each handler returns early when the suppression flag is set, when the
 * window is hidden, or when the DataContext is not a MainWindowViewModel. Some options first open
 * a modal dialog, such as proxy settings, a Lightroom preset warning or plugin setup, and a
 * cancelled dialog stops the change. A cancelled dialog or a failed save calls
 * RestoreSavedWorkflowOptions, which puts back the last saved values. Each time the window is
 * activated, the view model also refreshes its video bot installation state.
 */
using System;
using Ralrivo.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Ralrivo.Views;

public partial class MainWindow : Window
{
/// <summary>
/// Set while this code changes checkbox-bound properties itself, so the handlers ignore the events
/// those changes raise instead of saving again or opening dialogs.
/// </summary>
private bool _suppressWorkflowOptionEvents;

public MainWindow()
{
InitializeComponent();
// Activated fires each time the window gains focus, not only once, so the installation state is
// checked again whenever the user comes back to the window.
Activated += MainWindow_OnActivated;
}

private async void MainWindow_OnActivated(object? sender, EventArgs eventArgs)
{
if (DataContext is MainWindowViewModel viewModel)
{
await viewModel.RefreshVideoBotInstallationAsync();
}
}

private async void CreateProxy_OnChecked(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents || !IsVisible || DataContext is not MainWindowViewModel viewModel)
{
return;
}

var settings = viewModel.CreateProxySettingsViewModel();
var saved = await new ProxySettingsWindow(settings).ShowDialog<bool>(this);
if (saved)
{
if (!await viewModel.SaveProxyWorkflowSettingsAsync(
true,
settings.SelectedCodec.Value,
settings.SelectedResolution.Value,
settings.SelectedStorageLocation.Value))
{
RestoreSavedWorkflowOptions(viewModel);
}
return;
}

// The dialog was not saved, so the box is unchecked under suppression; this keeps
// CreateProxy_OnUnchecked from also running, and disabled is then saved once here.
_suppressWorkflowOptionEvents = true;
viewModel.IsCreateProxy = false;
_suppressWorkflowOptionEvents = false;
if (!await viewModel.SaveProxyWorkflowEnabledAsync(false))
{
RestoreSavedWorkflowOptions(viewModel);
}
}

private async void CreateProxy_OnUnchecked(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents || !IsVisible || DataContext is not MainWindowViewModel viewModel)
{
return;
}

if (!await viewModel.SaveProxyWorkflowEnabledAsync(false))
{
RestoreSavedWorkflowOptions(viewModel);
}
}

private async void CreateSmartEdit_OnChecked(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents || !IsVisible || DataContext is not MainWindowViewModel viewModel)
{
return;
}

if (!await viewModel.SaveSmartEditWorkflowEnabledAsync(true))
{
RestoreSavedWorkflowOptions(viewModel);
}
}

private async void CreateSmartEdit_OnUnchecked(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents || !IsVisible || DataContext is not MainWindowViewModel viewModel)
{
return;
}

if (!await viewModel.SaveSmartEditWorkflowEnabledAsync(false))
{
RestoreSavedWorkflowOptions(viewModel);
}
}

private async void CreateLightroomCatalog_OnClick(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents ||
!IsVisible ||
sender is not CheckBox checkBox ||
DataContext is not MainWindowViewModel viewModel)
{
return;
}

// Click handlers read the box's new state directly; a null (indeterminate) IsChecked counts as
// off.
var enabled = checkBox.IsChecked == true;
// The warning appears only when turning the option on without a saved preset; turning it off never
// prompts.
if (enabled && !viewModel.HasSavedLightroomPreset)
{
var acknowledged = await new LightroomPresetWarningWindow().ShowDialog<bool>(this);
if (!acknowledged)
{
RestoreSavedWorkflowOptions(viewModel);
return;
}
}

if (!await viewModel.SaveLightroomWorkflowEnabledAsync(enabled))
{
RestoreSavedWorkflowOptions(viewModel);
}
}

/// <summary>
/// All five options are reset, not only the one that changed, so every box shows the last saved
/// state; the flag is cleared afterwards so user clicks are handled again.
/// </summary>
private void RestoreSavedWorkflowOptions(MainWindowViewModel viewModel)
{
    _suppressWorkflowOptionEvents = true;
    viewModel.IsCreateProxy = viewModel.SavedCreateProxy;
    viewModel.IsCreateSmartEdit = viewModel.SavedCreateSmartEdit;
    viewModel.IsCreateLightroomCatalog = viewModel.SavedCreateLightroomCatalog;
    viewModel.IsBuildLightroomPreviews = viewModel.SavedBuildLightroomPreviews;
    viewModel.IsExportLightroomJpg = viewModel.SavedExportLightroomJpg;
    _suppressWorkflowOptionEvents = false;
}

private async void ExportLightroomJpg_OnClick(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents ||
!IsVisible ||
sender is not CheckBox checkBox ||
DataContext is not MainWindowViewModel viewModel)
{
return;
}

var enabled = checkBox.IsChecked == true;
// The setup dialog opens only when enabling and the export plugin is not ready; if it is
// cancelled, the box is reverted and nothing is saved.
if (enabled && !viewModel.IsLightroomExportPluginReady)
{
var saved = await new LightroomPreviewSetupWindow(viewModel.CreateLightroomExportSetupViewModel()).ShowDialog<bool>(this);
if (!saved)
{
RestoreSavedWorkflowOptions(viewModel);
return;
}
}

if (!await viewModel.SaveLightroomExportEnabledAsync(enabled))
{
RestoreSavedWorkflowOptions(viewModel);
}
}

private async void BuildLightroomPreviews_OnClick(object? sender, RoutedEventArgs eventArgs)
{
if (_suppressWorkflowOptionEvents ||
!IsVisible ||
sender is not CheckBox checkBox ||
DataContext is not MainWindowViewModel viewModel)
{
return;
}

var enabled = checkBox.IsChecked == true;
if (enabled && !viewModel.IsLightroomPreviewPluginReady)
{
var saved = await new LightroomPreviewSetupWindow(
viewModel.CreateLightroomPreviewSetupViewModel()).ShowDialog<bool>(this);

if (!saved)
{
RestoreSavedWorkflowOptions(viewModel);
return;
}
}

if (!await viewModel.SaveLightroomPreviewsEnabledAsync(enabled))
{
RestoreSavedWorkflowOptions(viewModel);
}
}
}
