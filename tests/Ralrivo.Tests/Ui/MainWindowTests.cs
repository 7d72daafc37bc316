/*
 * Drives the real main window headlessly through clicks, drag and drop and text input, then checks
 * both the view model and what reached the in-memory settings, the fake detector and the temp
 * folder. Each test builds a Host, which wires the view model to real import, backup-check and
 * validation services over a TempFolder, sets workspace paths when asked, and opens the window.
 * StartAsync waits for the first device detection before a test acts, and Until pumps the UI
 * dispatcher while polling, so asynchronous commands run to completion inside the single headless
 * UI thread.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ralrivo.Components;
using Ralrivo.Authentication;
using Ralrivo.Models;
using Ralrivo.Services;
using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;
using Ralrivo.ViewModels;
using Ralrivo.Views;

namespace Ralrivo.Tests.Ui;

/// <summary>
/// The main window's jobs, clicked through the real MainWindow and MainWindowViewModel; only the
/// device detector, the settings store, pickers, the folder launcher, sign-in and HootHoot are
/// test doubles.
/// </summary>
public sealed class MainWindowTests
{
    private static readonly DateTime Captured = new(2024, 5, 1, 10, 30, 0);

    [AvaloniaFact]
    public async Task Find_cards_lists_removable_cards_keeps_the_selection_and_selects_several()
    {
        // The fixed disk is given to the detector but only the removable card is listed, so the
        // count starts at 1.
        using var host = new Host(configured: true);
        host.Detector.Devices = [Card(host.Temp.Combine("A"), "CARD_A", 32), Fixed(host.Temp.Combine("disk"))];
        await host.StartAsync();
        var list = host.Find<ListBox>("DeviceList");
        Assert.Equal(1, list.ItemCount);

        host.Detector.Devices = [Card(host.Temp.Combine("A"), "CARD_A", 32), Card(host.Temp.Combine("B"), "CARD_B", 64)];
        host.Click(host.Find<Button>("FindCardsButton"));
        // One detection happened at start and one on the button, so Calls reaching 2 with the view
        // model idle means the refresh has finished.
        await Until(() => host.Detector.Calls == 2 && !host.ViewModel.IsBusy);

        Assert.Equal(2, list.ItemCount);
        Assert.Equal(["CARD_A"], host.ViewModel.SelectedDevices.Select(device => device.VolumeLabel));
        // The second item is clicked 20 pixels from its left edge rather than at its middle; the
        // assertion that follows shows this adds CARD_B to the selection instead of replacing
        // CARD_A.
        host.Click((Control)list.ContainerFromIndex(1)!, 20);
        Assert.Equal(["CARD_A", "CARD_B"], host.ViewModel.SelectedDevices.Select(device => device.VolumeLabel));
        Assert.Equal("2 cards", host.ViewModel.CardCountText);
    }

    [AvaloniaFact]
    public async Task Settings_are_saved_and_the_dashboard_shows()
    {
        // Without configured folders the window opens on the settings panel, which the first
        // assertion checks.
        using var host = new Host();
        await host.StartAsync();
        Assert.True(host.ViewModel.IsSettingsOpen);

        host.Find<TextBox>("PhotoWorkspaceBox").Text = host.Temp.Combine("Photos");
        host.Find<TextBox>("VideoWorkspaceBox").Text = host.Temp.Combine("Videos");
        host.Click(host.Find<Button>("SaveSettingsButton"));
        await Until(() => !host.ViewModel.IsSettingsOpen);

        Assert.Equal(host.Temp.Combine("Photos"), host.Settings.Saved.PhotoWorkspacePath);
        Assert.Equal(host.Temp.Combine("Videos"), host.Settings.Saved.VideoWorkspacePath);
        // The Videos folder was not created beforehand, so its existence shows that saving creates
        // the workspace folders.
        Assert.True(Directory.Exists(host.Temp.Combine("Videos")));
        Assert.True(host.Find<Button>("SmartImportButton").IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Settings_with_overlapping_folders_are_refused_and_nothing_is_written()
    {
        using var host = new Host();
        await host.StartAsync();

        host.Find<TextBox>("PhotoWorkspaceBox").Text = host.Temp.Combine("Media");
        // The video workspace lies inside the photo workspace, which is the overlap the validation
        // refuses.
        host.Find<TextBox>("VideoWorkspaceBox").Text = host.Temp.Combine("Media", "Videos");
        host.Click(host.Find<Button>("SaveSettingsButton"));
        await Until(() => host.ViewModel.SettingsHasError);

        Assert.True(host.ViewModel.IsSettingsOpen);
        Assert.Equal(0, host.Settings.SaveCount);
        // Neither a save nor a folder creation happened, so refusal leaves disk and settings
        // untouched.
        Assert.False(Directory.Exists(host.Temp.Combine("Media")));
        Assert.Equal(host.Localization.Get("ValidationDestinationOverlap"), host.Find<TextBlock>("SettingsStatus").Text);
    }

    [AvaloniaFact]
    public async Task Settings_closed_without_saving_restore_the_saved_folders()
    {
        using var host = new Host(configured: true);
        await host.StartAsync();
        // Keeps the saved path so the edit below can be shown to be discarded on close.
        var saved = host.ViewModel.PhotoWorkspacePath;

        host.Click(host.Find<Button>("OpenSettingsButton"));
        host.Find<TextBox>("PhotoWorkspaceBox").Text = host.Temp.Combine("Elsewhere");
        host.Click(host.Find<Button>("CloseSettingsButton"));

        Assert.False(host.ViewModel.IsSettingsOpen);
        Assert.Equal(saved, host.ViewModel.PhotoWorkspacePath);
        Assert.Equal(0, host.Settings.SaveCount);
    }

    [AvaloniaFact]
    public async Task Smart_import_copies_a_card_folder_into_the_photo_workspace_and_lists_the_result()
    {
        using var host = new Host(configured: true);
        var card = host.Temp.Combine("Card");
        TestMedia.WriteJpeg(Path.Combine(card, "DCIM", "100TEST", "IMG_0001.JPG"), Captured);
        host.Detector.Devices = [Card(card, "EOS_DIGITAL", 32)];
        await host.StartAsync();

        host.Click(host.Find<Button>("SmartImportButton"));
        await Until(() => host.ViewModel.HasImportStatusIcon && !host.ViewModel.IsBusy);

        Assert.Equal("✓", host.ViewModel.ImportStatusIcon);
        // Searched through all subfolders because the test does not fix the folder layout the
        // import creates under the workspace.
        Assert.Single(Directory.GetFiles(host.ViewModel.PhotoWorkspacePath, "IMG_0001.JPG", SearchOption.AllDirectories));
        Assert.Equal(1, host.Find<ItemsControl>("ImportResultList").ItemCount);
        Assert.Equal(1, host.ViewModel.CopiedCount);
    }

    [AvaloniaFact]
    public async Task Backup_check_reports_a_file_missing_from_the_backup()
    {
        // withPhotoBackup sets a backup path, so the check has something to compare against; A.JPG
        // exists in both trees, B.JPG only in the workspace.
        using var host = new Host(configured: true, withPhotoBackup: true);
        TestMedia.WriteJpeg(host.Temp.Combine("Photos", "2024-05-01", "A.JPG"), Captured);
        TestMedia.WriteJpeg(host.Temp.Combine("PhotoBackup", "2024-05-01", "A.JPG"), Captured);
        TestMedia.WriteJpeg(host.Temp.Combine("Photos", "2024-05-01", "B.JPG"), Captured);
        await host.StartAsync();

        host.Click(host.Find<Button>("CheckBackupButton"));
        await Until(() => host.ViewModel.IsBackupCheckResultOpen);

        Assert.Equal(host.Localization.Get("BackupCheckDifferenceTitle"), host.ViewModel.BackupCheckTitle);
        Assert.Contains("B.JPG", host.ViewModel.BackupCheckDetails);
        Assert.DoesNotContain("A.JPG", host.ViewModel.BackupCheckDetails);
    }

    [AvaloniaFact]
    public async Task A_workflow_toggle_is_saved_and_restored_when_saving_fails()
    {
        using var host = new Host(configured: true);
        await host.StartAsync();
        var smartEdit = host.Find<CheckBox>("CreateSmartEditCheckBox");

        host.Click(smartEdit);
        // The toggle saves on its own, with no save button; SaveAsync yields first, so the test
        // waits for the count.
        await Until(() => host.Settings.SaveCount == 1);
        Assert.True(host.Settings.Saved.CreateSmartEdit);

        host.Settings.Fail = true;
        host.Click(smartEdit);
        // The second save throws before Saved changes, so the checkbox must return to checked and
        // the stored value stay true.
        await Until(() => host.ViewModel.HasError);

        Assert.True(smartEdit.IsChecked);
        Assert.True(host.Settings.Saved.CreateSmartEdit);
    }

    [AvaloniaFact]
    public async Task The_title_bar_maximizes_restores_and_closes_the_window()
    {
        using var host = new Host(configured: true);
        await host.StartAsync();
        // The title bar is found through the visual tree because its buttons live in its own name
        // scope, not the window's.
        var titleBar = host.Window.GetVisualDescendants().OfType<TitleBar>().Single();
        var maximize = titleBar.FindControl<Button>("MaximizeButton")!;

        host.Click(maximize);
        Assert.Equal(WindowState.Maximized, host.Window.WindowState);
        host.Click(maximize);
        Assert.Equal(WindowState.Normal, host.Window.WindowState);
        host.Click(titleBar.FindControl<Button>("CloseButton")!);
        // Closing leaves the window hidden; Host.Dispose closes it again afterwards.
        Assert.False(host.Window.IsVisible);
    }

    private static StorageDeviceInfo Card(string root, string label, long gigabytes)
    {
        // Creates the card's root on disk, so any code that reads the card finds a real folder.
        Directory.CreateDirectory(root);
        return new StorageDeviceInfo
        {
            RootPath = root,
            VolumeLabel = label,
            IsReady = true,
            Category = StorageCategory.SdCard,
            TotalBytes = gigabytes * 1024 * 1024 * 1024
        };
    }

    private static StorageDeviceInfo Fixed(string root) => new()
    {
        RootPath = root,
        IsReady = true,
        Category = StorageCategory.Fixed,
        TotalBytes = 1L << 40
    };

    /// <summary>
    /// The tests run on the headless UI thread, so awaiting would not let queued UI work run;
    /// RunJobs drains the dispatcher on each 10 ms poll, and after 20 seconds the wait fails rather
    /// than hanging the run.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("The window never reached the expected state.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// One main window over a temp folder; "configured" saves photo and video workspaces first, so
    /// the window opens on the dashboard.
    /// </summary>
    [AvaloniaFact]
    public async Task A_dropped_folder_is_listed_beside_the_cards_and_selected()
    {
        using var host = new Host(configured: true);
        host.Detector.Devices = [Card(host.Temp.Combine("A"), "CARD_A", 32)];
        await host.StartAsync();
        // FullName is kept, because the assertions compare against the absolute path the view
        // model lists.
        var folder = Directory.CreateDirectory(host.Temp.Combine("Dropped")).FullName;
        var data = new DataObject();
        // The folder is wrapped as a storage item from the window's own provider, which is how
        // dropped files arrive in Files data.
        data.Set(DataFormats.Files, new[] { (await host.Window.StorageProvider.TryGetFolderFromPathAsync(new Uri(folder)))! });

        // DragEnter comes first so the window accepts the drag before the Drop at the same point.
        host.Window.DragDrop(new Point(50, 50), Avalonia.Input.Raw.RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        host.Window.DragDrop(new Point(50, 50), Avalonia.Input.Raw.RawDragEventType.Drop, data, DragDropEffects.Copy);

        // The dropped folder is appended after the detected card, and the order of the list is
        // asserted.
        Assert.Equal([host.Temp.Combine("A"), folder], host.ViewModel.Devices.Select(device => device.RootPath));
        Assert.Contains(folder, host.ViewModel.SelectedDevices.Select(device => device.RootPath));
    }

    private sealed class Host : IDisposable
    {
        public Host(bool configured = false, bool withPhotoBackup = false)
        {
            // Temp is an auto-property with an initializer, which runs before this body, so
            // Temp.Combine already works here.
            Settings = new MemorySettings(configured
                ? new AppSettings
                {
                    PhotoWorkspacePath = Temp.Combine("Photos"),
                    VideoWorkspacePath = Temp.Combine("Videos"),
                    PhotoBackupPath = withPhotoBackup ? Temp.Combine("PhotoBackup") : string.Empty
                }
                : new AppSettings());
            // Only configured hosts get the workspace folders on disk, matching the paths stored
            // in the settings.
            if (configured)
            {
                Directory.CreateDirectory(Temp.Combine("Photos"));
                Directory.CreateDirectory(Temp.Combine("Videos"));
            }

            // Pinned to en-US so the localized strings the tests compare against are the same text
            // the window shows.
            Localization.SetLanguage("en-US");
            ViewModel = new MainWindowViewModel(
                Detector,
                new SmartImportService(new MediaMetadataReader()),
                new BackupVerificationService(),
                new WorkspaceAccessValidator(),
                Settings,
                new NoFolderPicker(),
                new NoFolderLauncher(),
                Localization,
                new SignedInSession(),
                new AuthenticatedAccount("account", "photographer@example.com", "tenant", DateTimeOffset.MaxValue, Guid.NewGuid(), "root", Guid.NewGuid(), Guid.NewGuid()),
                new NoHootHoot(),
                () => { });
            Window = new MainWindow { DataContext = ViewModel };
        }

        public TempFolder Temp { get; } = new();
        public FakeDetector Detector { get; } = new();
        public MemorySettings Settings { get; }
        public LocalizationService Localization { get; } = new();
        public MainWindowViewModel ViewModel { get; }
        public MainWindow Window { get; }

        public async Task StartAsync()
        {
            Window.Show();
            // Show starts the first device detection; waiting for it and for IsBusy to clear keeps
            // tests from clicking while the start-up load is still running.
            await Until(() => Detector.Calls > 0 && !ViewModel.IsBusy);
            // A layout pass gives controls their bounds, which Click needs to compute where to
            // press.
            Window.UpdateLayout();
        }

        public T Find<T>(string name) where T : Control => Window.FindControl<T>(name)!;

        /// <summary>
        /// Presses and releases the left button over the control (at x, or its middle), as a user
        /// would.
        /// </summary>
        public void Click(Control control, double? x = null)
        {
            // BringIntoView scrolls a control into the visible area first; the layout pass
            // afterwards updates its position before the point is translated.
            control.BringIntoView();
            Window.UpdateLayout();
            // TranslatePoint yields null for a control outside the window's tree, and the ! then
            // throws, so controls must belong to this window.
            var point = control.TranslatePoint(new Point(x ?? control.Bounds.Width / 2, control.Bounds.Height / 2), Window)!.Value;
            Window.MouseDown(point, MouseButton.Left);
            Window.MouseUp(point, MouseButton.Left);
            // Handlers queued by the click run here, so state changes from synchronous commands
            // are visible as soon as Click returns.
            Dispatcher.UIThread.RunJobs();
            Window.UpdateLayout();
        }

        public void Dispose()
        {
            // Background work is cancelled before the temp folder is deleted, so nothing is still
            // writing into it.
            ViewModel.CancelActiveOperations();
            Window.Close();
            Temp.Dispose();
        }
    }

    private sealed class FakeDetector : IStorageDeviceDetector
    {
        public IReadOnlyList<StorageDeviceInfo> Devices { get; set; } = [];
        public int Calls { get; private set; }

        public Task<IReadOnlyList<StorageDeviceInfo>> DetectAsync(CancellationToken cancellationToken = default)
        {
            // Counts each detection so tests can wait for a particular refresh.
            Calls++;
            // Returns whatever list is set at call time, so a test can change Devices between
            // detections.
            return Task.FromResult(Devices);
        }
    }

    private sealed class MemorySettings(AppSettings saved) : IAppSettingsService
    {
        /// <summary>
        /// Starts as the settings handed in, and LoadAsync returns this same object.
        /// </summary>
        public AppSettings Saved { get; private set; } = saved;
        public int SaveCount { get; private set; }
        public bool Fail { get; set; }

        public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Saved);

        /// <summary>
        /// Completes later, as a file write does.
        /// </summary>
        public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
        {
            // Yield makes SaveAsync complete asynchronously, so callers see an unfinished task as
            // they would with real disk I/O.
            await Task.Yield();
            // Throws before Saved or SaveCount change, so a failed save leaves both as they were.
            if (Fail) throw new IOException("The settings file is locked.");
            Saved = settings;
            SaveCount++;
        }
    }

    private sealed class NoFolderPicker : IFolderPickerService
    {
        /// <summary>
        /// Always answers null, as a cancelled picker would.
        /// </summary>
        public Task<string?> PickFolderAsync(string title, string? currentPath = null) => Task.FromResult<string?>(null);
    }

    private sealed class NoFolderLauncher : IFolderLauncherService
    {
        public void OpenFolder(string folderPath) { }
        public void OpenNetworkLocation(string location) { }
    }

    private sealed class NoHootHoot : IHootHootLauncher
    {
        /// <summary>
        /// Returns null for the installed path.
        /// </summary>
        public string GetInstalledExecutablePath() => null!;
        public Task LaunchAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task LaunchInstallerAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task LaunchWorkflowAsync(HootHootWorkflowCommand command, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class SignedInSession : IEntraAuthenticationService
    {
        /// <summary>
        /// The accessors ignore subscribers, so the session is never invalidated in these tests.
        /// </summary>
        public event EventHandler<SessionInvalidatedEventArgs>? SessionInvalidated { add { } remove { } }
        public void StartSessionMonitoring() { }
        public Task StopSessionMonitoringAsync() => Task.CompletedTask;
        public string? GetSessionAccessToken() => "token";
        public Task<AuthenticatedAccount?> TryRestoreSessionAsync(CancellationToken cancellationToken = default) => Task.FromResult<AuthenticatedAccount?>(null);
        /// <summary>
        /// Interactive sign-in is not expected in main-window tests, so it throws if reached.
        /// </summary>
        public Task<AuthenticationAttempt> AuthenticateAsync(EntraAuthenticationIntent intent, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
