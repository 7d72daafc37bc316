using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralrivo.ViewModels;

/// <summary>
/// The ViewLocator builds views only for view models derived from this class.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
