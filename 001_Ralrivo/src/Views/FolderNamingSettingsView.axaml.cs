/*
 * Avalonia user control whose whole content comes from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Ralrivo.Views;

public class FolderNamingSettingsView : UserControl
{
    public FolderNamingSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// AvaloniaXamlLoader finds that XAML by this control's type and fills in this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
