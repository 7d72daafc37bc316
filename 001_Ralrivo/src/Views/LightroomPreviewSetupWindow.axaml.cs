/*
 * Dialog that closes with a boolean result: false on cancel, and true only when a re-check leaves
 * its view model ready.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Ralrivo.ViewModels;

namespace Ralrivo.Views;

public partial class LightroomPreviewSetupWindow : Window
{
    public LightroomPreviewSetupWindow()
    {
        InitializeComponent(true);
    }

    public LightroomPreviewSetupWindow(LightroomPreviewSetupViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close(false);
    }

    private void CheckAgain_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Without a bound view model, the button does nothing.
        if (DataContext is not LightroomPreviewSetupViewModel viewModel)
        {
            return;
        }

        viewModel.Refresh();
        // When the check still fails, the window stays open so the user can try again.
        if (viewModel.IsReady)
        {
            Close(true);
        }
    }
}
