/*
 * Shows a confirmation window whose Close result is true when proceed is clicked and false when
 * cancel is clicked.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralrivo.Views;

public class LightroomPresetWarningWindow : Window
{
    internal Button CancelButton;
    internal Button ProceedButton;

    public LightroomPresetWarningWindow()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// The value passed to Close becomes the dialog's result for whoever opened it.
    /// </summary>
    private void Proceed_OnClick(object? sender, RoutedEventArgs eventArgs) => Close(true);
    private void Cancel_OnClick(object? sender, RoutedEventArgs eventArgs) => Close(false);

    [MemberNotNull(nameof(CancelButton), nameof(ProceedButton))]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        CancelButton = nameScope?.Find<global::Avalonia.Controls.Button>("CancelButton");
        ProceedButton = nameScope?.Find<global::Avalonia.Controls.Button>("ProceedButton");
    }
}
