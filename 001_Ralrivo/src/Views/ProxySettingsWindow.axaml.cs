/*
 * Avalonia dialog whose buttons close it with true for save or false for cancel as the result
 * returned to ShowDialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Ralrivo.ViewModels;

namespace Ralrivo.Views;

public partial class ProxySettingsWindow : Window {
    public ProxySettingsWindow() {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML loads before the view model becomes the
    /// binding source.
    /// </summary>
    public ProxySettingsWindow(ProxySettingsWindowViewModel viewModel)
        : this() {
        DataContext = viewModel;
    }

    private void Save_OnClick(object? sender, RoutedEventArgs eventArgs) {
        Close(true);
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs eventArgs) {
        Close(false);
    }
}
