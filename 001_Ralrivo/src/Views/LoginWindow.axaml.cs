using Avalonia.Controls;
using Ralrivo.ViewModels;

namespace Ralrivo.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model starts (service creation, session restore) once the window is on screen,
    /// so a restored session never hands over before the sign-in window exists.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is LoginWindowViewModel viewModel)
            await viewModel.StartAsync();
    }
}
