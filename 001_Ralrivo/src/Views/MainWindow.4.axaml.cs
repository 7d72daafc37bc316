/*
 * Routes drag-over and drop events to the view model while the window is open, and disposes that
 * view model on close.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Ralrivo.ViewModels;

namespace Ralrivo.Views;

public partial class MainWindow : Window
{
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // DataContext is checked only once, at open, so a view model assigned later gets no
        // drag-and-drop handlers.
        if (DataContext is MainWindowViewModel vm)
        {
            AddHandler(DragDrop.DropEvent, (_, args) => vm.HandleFileDrop(args), RoutingStrategies.Bubble);
            AddHandler(DragDrop.DragOverEvent, (_, args) => vm.HandleDragOver(args), RoutingStrategies.Bubble);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is IDisposable disposable)
            disposable.Dispose();

        base.OnClosed(e);
    }
}
