/*
 * Backs the main window: it finds removable cards and dropped folders, imports the selected
 * sources into the configured photo and video workspaces with optional backups, and then shows
 * per-folder results, a post-import task queue and a backup comparison. Commands from
 * CommunityToolkit.Mvvm start async workflows. Each workflow sets IsBusy and sends progress
 * through Progress<T> callbacks into bindable text and count properties. Errors go into HasError
 * and ErrorText. The persisted settings live in _savedSettings, and the editable paths and toggles
 * are working copies that the save methods write back. InitializeAsync, started by the
 * constructor, loads the settings and runs the first card scan; CancelActiveOperations ends the
 * session and releases any awaited dialog.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Ralrivo.Authentication;
using Ralrivo.Models;
using Ralrivo.Services;
using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading;

namespace Ralrivo.ViewModels;

public sealed class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Border brushes for the import and backup-check result panels. The neutral brush is used
    /// before and during work, and the other two are used after success or failure.
    /// </summary>
    private static readonly IBrush NeutralImportBorderBrush = Brushes.Transparent;
    private static readonly IBrush SuccessfulImportBorderBrush = new SolidColorBrush(Color.FromRgb(0x79, 0xC5, 0x8A));
    private static readonly IBrush FailedImportBorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0x84, 0x84));
    /// <summary>
    /// Languages offered in the picker. The first entry stays selected until saved settings load.
    /// InitializeAsync, OpenSettings and CloseSettings find entries by exact code with Single, so a
    /// code must match exactly one entry.
    /// </summary>
    private static readonly LanguageOption[] SupportedLanguages =
    [
        new("en-US", "English"),
        new("zh-CN", "简体中文")
    ];
    /// <summary>
    /// Selected sources larger than this open a confirmation dialog before the import starts. The
    /// value is 512 × 1024³ = 549,755,813,888 bytes, which is 512 GiB.
    /// </summary>
    private const long LargeStorageWarningThresholdBytes = 512L * 1024 * 1024 * 1024;

    private readonly IStorageDeviceDetector _deviceDetector;
    private readonly ISmartImportService _smartImportService;
    private readonly IBackupVerificationService _backupVerificationService;
    private readonly IWorkspaceAccessValidator _workspaceAccessValidator;
    private readonly IAppSettingsService _settingsService;
    private readonly IFolderPickerService _folderPicker;
    private readonly IFolderLauncherService _folderLauncher;
    private readonly ILocalizationService _localization;
    private readonly IEntraAuthenticationService _authentication;
    private readonly AuthenticatedAccount _authenticatedAccount;
    private readonly IHootHootLauncher _hootHootLauncher;
    private readonly ILightroomPreviewService _lightroomPreviews;
    private readonly IRalrivoCloudCatalogService? _cloudCatalogs;
    private readonly ILightroomExportService _lightroomExports;
    /// <summary>
    /// Callback that runs after sign-out finishes, whether or not the sign-out call threw.
    /// </summary>
    private readonly Action _signedOut;
    private readonly AsyncRelayCommand _findCardsCommand;
    private readonly AsyncRelayCommand _smartImportCommand;
    private readonly AsyncRelayCommand _retryPreviewsCommand;
    /// <summary>
    /// Request and result of the last import, kept so RetryPreviewsAsync can resume the post-import
    /// queue. Both are cleared when a new import starts, and the result is replaced after each
    /// resume.
    /// </summary>
    private SmartImportRequest? _lastImportRequest;
    private SmartImportResult? _lastImportResult;
    private readonly AsyncRelayCommand _saveSettingsCommand;
    private readonly AsyncRelayCommand _browsePhotoWorkspaceCommand;
    private readonly AsyncRelayCommand _browseVideoWorkspaceCommand;
    private readonly AsyncRelayCommand _browsePhotoBackupCommand;
    private readonly AsyncRelayCommand _browseVideoBackupCommand;
    private readonly AsyncRelayCommand _checkBackupCommand;
    private readonly RelayCommand _stopBackupCheckCommand;
    private readonly RelayCommand _openPhotoWorkspaceCommand;
    private readonly RelayCommand _openVideoWorkspaceCommand;
    private readonly RelayCommand _openPhotoBackupCommand;
    private readonly RelayCommand _openVideoBackupCommand;
    private readonly RelayCommand _openSettingsCommand;
    private readonly RelayCommand _closeSettingsCommand;
    private readonly RelayCommand _dismissErrorCommand;
    private readonly RelayCommand _stopImportCommand;
    private readonly RelayCommand _confirmLargeStorageCommand;
    private readonly RelayCommand _cancelLargeStorageCommand;
    private readonly RelayCommand _dismissBackupCheckResultCommand;
    private readonly RelayCommand _retryNetworkWorkspaceCommand;
    private readonly RelayCommand _openNetworkWorkspaceCommand;
    private readonly RelayCommand _chooseNetworkWorkspaceCommand;
    private readonly RelayCommand _cancelNetworkWorkspaceCommand;
    private readonly AsyncRelayCommand _openHootHootCommand;
    private readonly AsyncRelayCommand _signOutCommand;
    /// <summary>
    /// Source of the cancellation token for the running import or queue resume. StopImport and
    /// CancelActiveOperations cancel through it, and it is null when nothing is running.
    /// </summary>
    private CancellationTokenSource? _importCancellationSource;
    /// <summary>
    /// Set once by CancelActiveOperations. After that, imports, backup checks, retries, drops and
    /// account actions refuse to start, and the workspace-resolution loop returns null.
    /// </summary>
    private bool _sessionEnded;
    private CancellationTokenSource? _backupCheckCancellationSource;
    /// <summary>
    /// Makes SaveSettingsAsync and SaveWorkflowSettingsAsync take turns, so one read-modify-write
    /// of _savedSettings cannot overwrite another.
    /// </summary>
    private readonly SemaphoreSlim _workflowSettingsGate = new(1, 1);
    /// <summary>
    /// Pending answer of the large-storage dialog. ResolveLargeStorageConfirmation completes it, or
    /// CancelActiveOperations completes it with false.
    /// </summary>
    private TaskCompletionSource<bool>? _largeStorageConfirmation;
    /// <summary>
    /// Pending answer of the network-workspace dialog, completed the same way as
    /// _largeStorageConfirmation but with a dialog action.
    /// </summary>
    private TaskCompletionSource<NetworkWorkspaceDialogAction>? _networkWorkspaceAction;
    /// <summary>
    /// Folder sources added by drag and drop. Devices is rebuilt from detection on every scan, so
    /// FindCardsAsync adds back the dropped folders that still exist.
    /// </summary>
    private readonly List<StorageDeviceItemViewModel> _droppedSources = [];
    /// <summary>
    /// The last loaded or saved settings. Editable properties such as the workspace paths are
    /// working copies; OpenSettings and CloseSettings reset them from here, and imports read the
    /// naming, proxy and preset values from here.
    /// </summary>
    private AppSettings _savedSettings = new();
    private StorageDeviceItemViewModel? _selectedDevice;
    private LanguageOption _selectedLanguage = SupportedLanguages[0];
    private DateTime? _lastScanAt;
    private string _photoWorkspacePath = string.Empty;
    private string _videoWorkspacePath = string.Empty;
    private string _photoBackupPath = string.Empty;
    private string _videoBackupPath = string.Empty;
    private bool _isBusy;
    private bool _isImporting;
    private bool _isStoppingImport;
    private bool _isCheckingBackup;
    private bool _isStoppingBackupCheck;
    private bool _isSettingsOpen;
    private bool _hasError;
    private bool _settingsHasError;
    private bool _isLargeStorageWarningOpen;
    private bool _isBackupCheckResultOpen;
    private bool _isNetworkWorkspaceDialogOpen;
    private bool _isAccountActionBusy;
    private bool _isVideoBotInstalled;
    private string _statusText = "Starting Ralrivo…";
    private string _lastUpdatedText = "Not scanned yet";
    private string _errorText = string.Empty;
    private string _settingsStatusText = "Choose two different folders.";
    private string _importProgressText = "Ready to import";
    private string _folderSearchStatusText = string.Empty;
    private string _destinationFolderStatusText = string.Empty;
    private string _fileImportStatusText = string.Empty;
    private string _backupOperationStatusText = string.Empty;
    private string _progressDetailText = string.Empty;
    private string _estimatedTimeText = string.Empty;
    private string _backupCheckStatusText = string.Empty;
    private BackupVerificationResult? _backupVerificationResult;
    private string _networkWorkspaceName = string.Empty;
    private string _networkWorkspacePath = string.Empty;
    private string _networkWorkspaceDetailText = string.Empty;
    private bool _isCreateProxy;
    private bool _isCreateLightroomCatalog;
    private bool _isBuildLightroomPreviews;
    private bool _isExportLightroomJpg;
    private bool _isCreateSmartEdit;
    private IBrush _importStatusBorderBrush = NeutralImportBorderBrush;
    private string _importStatusIcon = string.Empty;
    private double _importProgress;
    private int _copiedCount;
    private int _existingCount;
    private int _failedCount;
    private int _foundMediaCount;
    private int _sourcePhotoCount;
    private int _sourceVideoCount;
    private int _sourceAudioCount;
    /// <summary>
    /// False while the sources are still being scanned. It selects the "scanning" wording of
    /// SourceMediaSummaryText.
    /// </summary>
    private bool _sourceScanComplete;
    private int _processedCount;
    private int _backupCopiedCount;
    private int _backupExistingCount;
    private int _backupFailedCount;
    private int _companionCopiedCount;
    private int _companionExistingCount;
    private int _companionFailedCount;
    private long _copiedBytes;
    private long _backupCopiedBytes;
    private long _companionCopiedBytes;
    private long? _photoWorkspaceAvailableBytes;
    private long? _videoWorkspaceAvailableBytes;
    private long? _photoBackupAvailableBytes;
    private long? _videoBackupAvailableBytes;

    public ObservableCollection<StorageDeviceItemViewModel> Devices { get; } = [];
    public ObservableCollection<StorageDeviceItemViewModel> SelectedDevices { get; } = [];
    public ObservableCollection<SourceMediaSummaryItemViewModel> SourceMediaSummaries { get; } = [];
    public ObservableCollection<StorageDeviceItemViewModel> LargeStorageWarningDevices { get; } = [];
    public ObservableCollection<ImportFolderGroupViewModel> ImportFolderGroups { get; } = [];
    public ObservableCollection<PostImportTaskItemViewModel> PostImportTasks { get; } = [];


    /// <summary>
    /// The optional Lightroom preview and export services fall back to default instances. The cloud
    /// catalog service may stay null and is passed on unchanged to the settings model and the queue
    /// runner.
    /// </summary>
    public MainWindowViewModel(
        IStorageDeviceDetector deviceDetector,
        ISmartImportService smartImportService,
        IBackupVerificationService backupVerificationService,
        IWorkspaceAccessValidator workspaceAccessValidator,
        IAppSettingsService settingsService,
        IFolderPickerService folderPicker,
        IFolderLauncherService folderLauncher,
        ILocalizationService localization,
        IEntraAuthenticationService authentication,
        AuthenticatedAccount authenticatedAccount,
        IHootHootLauncher hootHootLauncher,
        Action signedOut,
        ILightroomPreviewService? lightroomPreviews = null,
        ILightroomExportService? lightroomExports = null,
        IRalrivoCloudCatalogService? cloudCatalogs = null)
    {
        _deviceDetector = deviceDetector;
        _smartImportService = smartImportService;
        _backupVerificationService = backupVerificationService;
        _workspaceAccessValidator = workspaceAccessValidator;
        _settingsService = settingsService;
        _folderPicker = folderPicker;
        _folderLauncher = folderLauncher;
        _localization = localization;
        FolderNaming = new FolderNamingSettingsViewModel(localization);
        Lightroom = new LightroomSettingsViewModel(localization, cloudCatalogs);
        _authentication = authentication;
        _authenticatedAccount = authenticatedAccount;
        _hootHootLauncher = hootHootLauncher;
        _lightroomPreviews = lightroomPreviews ?? new LightroomPreviewService();
        _cloudCatalogs = cloudCatalogs;
        _lightroomExports = lightroomExports ?? new LightroomExportService();
        _signedOut = signedOut;
        _statusText = _localization.Get("StatusStarting");
        _lastUpdatedText = _localization.Get("LastScanNever");
        _settingsStatusText = _localization.Get("SettingsChooseDifferent");
        _importProgressText = _localization.Get("ProgressReady");
        // Subscribed here and removed again in CancelActiveOperations, which ends the session.
        _localization.LanguageChanged += OnLanguageChanged;

        // A command's can-execute predicate is checked again only when NotifyCanExecuteChanged is
        // called. The property setters and NotifyCommandStates make that call whenever an input of
        // a predicate changes.
        _findCardsCommand = new AsyncRelayCommand(FindCardsAsync, () => !IsBusy);
        _smartImportCommand = new AsyncRelayCommand(SmartImportAsync, CanSmartImport);
        // A retry is possible only after an import that left a paused queue, meaning a catalog,
        // preview or export task failed or was cancelled, and only while nothing else is running.
        _retryPreviewsCommand = new AsyncRelayCommand(RetryPreviewsAsync, () => !IsBusy && !_sessionEnded && _lastImportRequest is not null && _lastImportResult is not null && IsPreviewQueuePaused);
        _saveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync, () => !IsBusy && !FolderNaming.HasError);
        // Saving depends on FolderNaming.HasError, so every property change in the folder-naming
        // model checks the save command again.
        FolderNaming.PropertyChanged += (_, _) => _saveSettingsCommand.NotifyCanExecuteChanged();
        _browsePhotoWorkspaceCommand = new AsyncRelayCommand(BrowsePhotoWorkspaceAsync, () => !IsBusy);
        _browseVideoWorkspaceCommand = new AsyncRelayCommand(BrowseVideoWorkspaceAsync, () => !IsBusy);
        _browsePhotoBackupCommand = new AsyncRelayCommand(BrowsePhotoBackupAsync, () => !IsBusy);
        _browseVideoBackupCommand = new AsyncRelayCommand(BrowseVideoBackupAsync, () => !IsBusy);
        _checkBackupCommand = new AsyncRelayCommand(CheckBackupAsync, CanCheckBackup);
        _stopBackupCheckCommand = new RelayCommand(StopBackupCheck, CanStopBackupCheck);
        _openPhotoWorkspaceCommand = new RelayCommand(
            () => OpenFolder(PhotoWorkspacePath),
            () => !IsBusy && !string.IsNullOrWhiteSpace(PhotoWorkspacePath));
        _openVideoWorkspaceCommand = new RelayCommand(
            () => OpenFolder(VideoWorkspacePath),
            () => !IsBusy && !string.IsNullOrWhiteSpace(VideoWorkspacePath));
        _openPhotoBackupCommand = new RelayCommand(
            () => OpenFolder(PhotoBackupPath),
            () => !IsBusy && !string.IsNullOrWhiteSpace(PhotoBackupPath));
        _openVideoBackupCommand = new RelayCommand(
            () => OpenFolder(VideoBackupPath),
            () => !IsBusy && !string.IsNullOrWhiteSpace(VideoBackupPath));
        _openSettingsCommand = new RelayCommand(OpenSettings, () => !IsBusy);
        _closeSettingsCommand = new RelayCommand(CloseSettings, () => !IsBusy);
        _dismissErrorCommand = new RelayCommand(DismissError, () => !IsBusy);
        _stopImportCommand = new RelayCommand(StopImport, CanStopImport);
        // The large-storage and network-dialog commands have no predicate. Their handlers ignore
        // calls made while the matching dialog is closed.
        _confirmLargeStorageCommand = new RelayCommand(() => ResolveLargeStorageConfirmation(true));
        _cancelLargeStorageCommand = new RelayCommand(() => ResolveLargeStorageConfirmation(false));
        _dismissBackupCheckResultCommand = new RelayCommand(
            () => IsBackupCheckResultOpen = false,
            () => !IsBusy);
        _retryNetworkWorkspaceCommand = new RelayCommand(() => ResolveNetworkWorkspaceDialog(NetworkWorkspaceDialogAction.Retry));
        _openNetworkWorkspaceCommand = new RelayCommand(OpenNetworkWorkspaceLocation);
        _chooseNetworkWorkspaceCommand = new RelayCommand(() => ResolveNetworkWorkspaceDialog(NetworkWorkspaceDialogAction.ChooseAnother));
        _cancelNetworkWorkspaceCommand = new RelayCommand(() => ResolveNetworkWorkspaceDialog(NetworkWorkspaceDialogAction.Cancel));
        _openHootHootCommand = new AsyncRelayCommand(OpenHootHootAsync, CanUseAccountActions);
        _signOutCommand = new AsyncRelayCommand(SignOutAsync, CanUseAccountActions);

        // Keeps SelectedDevice and the import command in step with the selection list.
        SelectedDevices.CollectionChanged += OnSelectedDevicesChanged;

        // Started without awaiting, so the constructor returns at once. Settings, language, paths
        // and the first card scan arrive later.
        _ = InitializeAsync();
    }

    
    public IAsyncRelayCommand RetryPreviewsCommand => _retryPreviewsCommand;
    /// <summary>
    /// True when a catalog, preview or JPG-export task has failed, or was cancelled while a last
    /// import result exists. This is the state that RetryPreviewsAsync can resume.
    /// </summary>
    public bool IsPreviewQueuePaused => PostImportTasks.Any(item => item.Task.Kind is PostImportTaskKind.CreateCatalog or PostImportTaskKind.BuildPreviews or PostImportTaskKind.ExportJpg && (item.Task.Status == PostImportTaskStatus.Failed || (_lastImportResult is not null && item.Task.Status == PostImportTaskStatus.Cancelled)));
    public bool HasPostImportTasks => PostImportTasks.Count > 0;
    public bool HasSubmittedVideoTasks => PostImportTasks.Any(item => item.Task.Status == PostImportTaskStatus.Submitted);
    /// <summary>
    /// Finished tasks out of all tasks; for example, 3 finished of 5 gives the arguments 3 and 5.
    /// </summary>
    public string PostImportQueueSummary => _localization.Format("QueueSummary", PostImportTasks.Count(item => item.Task.IsFinished), PostImportTasks.Count);

    public IReadOnlyList<LanguageOption> Languages => SupportedLanguages;
    public FolderNamingSettingsViewModel FolderNaming { get; }
    public LightroomSettingsViewModel Lightroom { get; }
    public IAsyncRelayCommand FindCardsCommand => _findCardsCommand;
    public IAsyncRelayCommand SmartImportCommand => _smartImportCommand;
    public IAsyncRelayCommand SaveSettingsCommand => _saveSettingsCommand;
    public IAsyncRelayCommand BrowsePhotoWorkspaceCommand => _browsePhotoWorkspaceCommand;
    public IAsyncRelayCommand BrowseVideoWorkspaceCommand => _browseVideoWorkspaceCommand;
    public IAsyncRelayCommand BrowsePhotoBackupCommand => _browsePhotoBackupCommand;
    public IAsyncRelayCommand BrowseVideoBackupCommand => _browseVideoBackupCommand;
    public IAsyncRelayCommand CheckBackupCommand => _checkBackupCommand;
    public IRelayCommand StopBackupCheckCommand => _stopBackupCheckCommand;
    public IRelayCommand OpenPhotoWorkspaceCommand => _openPhotoWorkspaceCommand;
    public IRelayCommand OpenVideoWorkspaceCommand => _openVideoWorkspaceCommand;
    public IRelayCommand OpenPhotoBackupCommand => _openPhotoBackupCommand;
    public IRelayCommand OpenVideoBackupCommand => _openVideoBackupCommand;
    public IRelayCommand OpenSettingsCommand => _openSettingsCommand;
    public IRelayCommand CloseSettingsCommand => _closeSettingsCommand;
    public IRelayCommand DismissErrorCommand => _dismissErrorCommand;
    public IRelayCommand StopImportCommand => _stopImportCommand;
    public IRelayCommand ConfirmLargeStorageCommand => _confirmLargeStorageCommand;
    public IRelayCommand CancelLargeStorageCommand => _cancelLargeStorageCommand;
    public IRelayCommand DismissBackupCheckResultCommand => _dismissBackupCheckResultCommand;
    public IRelayCommand RetryNetworkWorkspaceCommand => _retryNetworkWorkspaceCommand;
    public IRelayCommand OpenNetworkWorkspaceCommand => _openNetworkWorkspaceCommand;
    public IRelayCommand ChooseNetworkWorkspaceCommand => _chooseNetworkWorkspaceCommand;
    public IRelayCommand CancelNetworkWorkspaceCommand => _cancelNetworkWorkspaceCommand;
    public IAsyncRelayCommand OpenHootHootCommand => _openHootHootCommand;
    public IAsyncRelayCommand SignOutCommand => _signOutCommand;

    /// <summary>
    /// Falls back to a localized generic label when the account has no username.
    /// </summary>
    public string AccountDisplayName =>
        string.IsNullOrWhiteSpace(_authenticatedAccount.Username)
            ? _localization.Get("AuthSignedInAccount")
            : _authenticatedAccount.Username;

    /// <summary>
    /// A change here checks every command again, because the account-action predicates read this
    /// flag.
    /// </summary>
    public bool IsAccountActionBusy
    {
        get => _isAccountActionBusy;
        private set
        {
            if (!SetProperty(ref _isAccountActionBusy, value)) return;
            NotifyCommandStates();
        }
    }

    /// <summary>
    /// The single device shown as current. OnSelectedDevicesChanged makes it follow the most
    /// recently added entry of SelectedDevices.
    /// </summary>
    public StorageDeviceItemViewModel? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (!SetProperty(ref _selectedDevice, value)) return;
            OnPropertyChanged(nameof(HasSelectedDevice));
            _smartImportCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Setting a different language switches the localization service. OnLanguageChanged is the
    /// handler subscribed to that service's LanguageChanged event, and it refreshes the localized
    /// texts.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (!SetProperty(ref _selectedLanguage, value)) return;
            _localization.SetLanguage(value.Code);
        }
    }

    /// <summary>
    /// Shared lock for all long workflows. Setting it raises the properties that depend on it and
    /// checks every command again, so the UI disables other actions while one runs.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsNotBusy));
            OnPropertyChanged(nameof(CanBuildLightroomPreviews));
            OnPropertyChanged(nameof(CanExportLightroomJpg));
            NotifyCommandStates();
        }
    }

    public bool IsNotBusy => !IsBusy;
    public bool IsCreateProxy { get => _isCreateProxy; set => SetProperty(ref _isCreateProxy, value); }
    public bool IsVideoBotInstalled
    {
        get => _isVideoBotInstalled;
        private set
        {
            if (!SetProperty(ref _isVideoBotInstalled, value)) return;
            OnPropertyChanged(nameof(VideoBotActionText));
        }
    }
    public string VideoBotActionText => _localization.Get(IsVideoBotInstalled ? "OpenVideoBotButton" : "InstallVideoBotButton");
    public bool IsCreateSmartEdit { get => _isCreateSmartEdit; set => SetProperty(ref _isCreateSmartEdit, value); }
    public bool SavedCreateProxy => _savedSettings.CreateProxy;
    public bool SavedCreateSmartEdit => _savedSettings.CreateSmartEdit;
    public bool SavedCreateLightroomCatalog => _savedSettings.CreateLightroomCatalog;
    public bool HasSavedLightroomPreset => !string.IsNullOrWhiteSpace(_savedSettings.LightroomPresetPath);
    /// <summary>
    /// Turning the catalog option on or off changes whether previews and export can be chosen, so
    /// the derived flags are raised.
    /// </summary>
    public bool IsCreateLightroomCatalog { get => _isCreateLightroomCatalog; set { if (SetProperty(ref _isCreateLightroomCatalog, value)) OnPropertyChanged(nameof(CanBuildLightroomPreviews)); OnPropertyChanged(nameof(CanExportLightroomJpg)); } }
    public bool IsBuildLightroomPreviews { get => _isBuildLightroomPreviews; set { if (SetProperty(ref _isBuildLightroomPreviews, value)) OnPropertyChanged(nameof(CanExportLightroomJpg)); } }
    /// <summary>
    /// The stored value is forced to false when the export component is not bundled, whatever value
    /// the caller passes.
    /// </summary>
    public bool IsExportLightroomJpg { get => _isExportLightroomJpg; set => SetProperty(ref _isExportLightroomJpg, value && IsLightroomExportAvailable); }
    public bool SavedExportLightroomJpg => _savedSettings.ExportLightroomJpg;
    public bool IsLightroomExportAvailable => LightroomExportService.IsBundled;
    /// <summary>
    /// Export needs the bundled component, a preview step that can be built, and the preview option
    /// itself.
    /// </summary>
    public bool CanExportLightroomJpg => IsLightroomExportAvailable && CanBuildLightroomPreviews && IsBuildLightroomPreviews;
    /// <summary>
    /// Asks the export service for its setup status on every read. Any exception counts as not
    /// ready.
    /// </summary>
    public bool IsLightroomExportPluginReady
    {
        get
        {
            try
            {
                return _lightroomExports.CheckSetup().Status == LightroomPreviewSetupStatus.Ready;
            }
            catch
            {
                return false;
            }
        }
    }
    /// <summary>
    /// The last argument tells the setup view model it is for export;
    /// CreateLightroomPreviewSetupViewModel passes false for the preview plugin.
    /// </summary>
    public LightroomPreviewSetupViewModel CreateLightroomExportSetupViewModel() => new(_lightroomExports, _folderLauncher, _localization, true);
    public bool SavedBuildLightroomPreviews => _savedSettings.BuildLightroomPreviews;
    /// <summary>
    /// Previews need the catalog option and no running workflow.
    /// </summary>
    public bool CanBuildLightroomPreviews => IsNotBusy && IsCreateLightroomCatalog;
    public bool IsLightroomPreviewPluginReady
    {
        get
        {
            try
            {
                return _lightroomPreviews.CheckSetup().Status == LightroomPreviewSetupStatus.Ready;
            }
            catch
            {
                return false;
            }
        }
    }
    public LightroomPreviewSetupViewModel CreateLightroomPreviewSetupViewModel() => new(_lightroomPreviews, _folderLauncher, _localization, false);

    /// <summary>
    /// IsImporting and IsStoppingImport both feed CanStopImport, so each setter checks the stop
    /// command again.
    /// </summary>
    public bool IsImporting
    {
        get => _isImporting;
        private set
        {
            if (SetProperty(ref _isImporting, value))
            {
                _stopImportCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsStoppingImport
    {
        get => _isStoppingImport;
        private set
        {
            if (SetProperty(ref _isStoppingImport, value))
            {
                _stopImportCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Feeds CanStopBackupCheck and the inverse IsNotCheckingBackup.
    /// </summary>
    public bool IsCheckingBackup
    {
        get => _isCheckingBackup;
        private set
        {
            if (!SetProperty(ref _isCheckingBackup, value)) return;
            OnPropertyChanged(nameof(IsNotCheckingBackup));
            _stopBackupCheckCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsNotCheckingBackup => !IsCheckingBackup;

    public bool IsStoppingBackupCheck
    {
        get => _isStoppingBackupCheck;
        private set
        {
            if (SetProperty(ref _isStoppingBackupCheck, value))
            {
                _stopBackupCheckCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The settings panel and the dashboard never show together; IsDashboardVisible is the inverse
    /// of this flag.
    /// </summary>
    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        private set
        {
            if (!SetProperty(ref _isSettingsOpen, value)) return;
            OnPropertyChanged(nameof(IsDashboardVisible));
        }
    }

    public bool IsDashboardVisible => !IsSettingsOpen;

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public bool SettingsHasError
    {
        get => _settingsHasError;
        private set => SetProperty(ref _settingsHasError, value);
    }

    public bool IsLargeStorageWarningOpen
    {
        get => _isLargeStorageWarningOpen;
        private set => SetProperty(ref _isLargeStorageWarningOpen, value);
    }

    public bool IsBackupCheckResultOpen
    {
        get => _isBackupCheckResultOpen;
        private set => SetProperty(ref _isBackupCheckResultOpen, value);
    }

    public bool IsNetworkWorkspaceDialogOpen
    {
        get => _isNetworkWorkspaceDialogOpen;
        private set => SetProperty(ref _isNetworkWorkspaceDialogOpen, value);
    }

    public string NetworkWorkspaceName
    {
        get => _networkWorkspaceName;
        private set => SetProperty(ref _networkWorkspaceName, value);
    }

    public string NetworkWorkspacePath
    {
        get => _networkWorkspacePath;
        private set => SetProperty(ref _networkWorkspacePath, value);
    }

    public string NetworkWorkspaceDetailText
    {
        get => _networkWorkspaceDetailText;
        private set => SetProperty(ref _networkWorkspaceDetailText, value);
    }

    /// <summary>
    /// Editing a workspace path refreshes its display text, the free-space figures,
    /// SettingsAreConfigured and the commands that need a path.
    /// </summary>
    public string PhotoWorkspacePath
    {
        get => _photoWorkspacePath;
        set
        {
            if (!SetProperty(ref _photoWorkspacePath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PhotoWorkspaceDisplay));
            RefreshWorkspaceStorageInfo();
            OnPropertyChanged(nameof(SettingsAreConfigured));
            _smartImportCommand.NotifyCanExecuteChanged();
            _openPhotoWorkspaceCommand.NotifyCanExecuteChanged();
        }
    }

    public string VideoWorkspacePath
    {
        get => _videoWorkspacePath;
        set
        {
            if (!SetProperty(ref _videoWorkspacePath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(VideoWorkspaceDisplay));
            RefreshWorkspaceStorageInfo();
            OnPropertyChanged(nameof(SettingsAreConfigured));
            _smartImportCommand.NotifyCanExecuteChanged();
            _openVideoWorkspaceCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Backup paths are optional. A change also updates the backup flags and whether a backup check
    /// can run.
    /// </summary>
    public string PhotoBackupPath
    {
        get => _photoBackupPath;
        set
        {
            if (!SetProperty(ref _photoBackupPath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PhotoBackupDisplay));
            OnPropertyChanged(nameof(HasPhotoBackup));
            OnPropertyChanged(nameof(HasAnyBackupConfigured));
            RefreshWorkspaceStorageInfo();
            _openPhotoBackupCommand.NotifyCanExecuteChanged();
            _checkBackupCommand.NotifyCanExecuteChanged();
        }
    }

    public string VideoBackupPath
    {
        get => _videoBackupPath;
        set
        {
            if (!SetProperty(ref _videoBackupPath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(VideoBackupDisplay));
            OnPropertyChanged(nameof(HasVideoBackup));
            OnPropertyChanged(nameof(HasAnyBackupConfigured));
            RefreshWorkspaceStorageInfo();
            _openVideoBackupCommand.NotifyCanExecuteChanged();
            _checkBackupCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Shows a localized placeholder instead of an empty path.
    /// </summary>
    public string PhotoWorkspaceDisplay =>
        string.IsNullOrWhiteSpace(PhotoWorkspacePath)
            ? _localization.Get("WorkspaceNotConfigured")
            : PhotoWorkspacePath;

    public string VideoWorkspaceDisplay =>
        string.IsNullOrWhiteSpace(VideoWorkspacePath)
            ? _localization.Get("WorkspaceNotConfigured")
            : VideoWorkspacePath;

    public string PhotoBackupDisplay =>
        string.IsNullOrWhiteSpace(PhotoBackupPath)
            ? _localization.Get("BackupNotConfigured")
            : PhotoBackupPath;

    public string VideoBackupDisplay =>
        string.IsNullOrWhiteSpace(VideoBackupPath)
            ? _localization.Get("BackupNotConfigured")
            : VideoBackupPath;

    public bool HasPhotoBackup => !string.IsNullOrWhiteSpace(PhotoBackupPath);

    public bool HasVideoBackup => !string.IsNullOrWhiteSpace(VideoBackupPath);

    public bool HasAnyBackupConfigured => HasPhotoBackup || HasVideoBackup;

    /// <summary>
    /// Free space of the volume that holds the folder, or null when RefreshWorkspaceStorageInfo
    /// could not inspect it.
    /// </summary>
    public long? PhotoWorkspaceAvailableBytes
    {
        get => _photoWorkspaceAvailableBytes;
        private set
        {
            if (!SetProperty(ref _photoWorkspaceAvailableBytes, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PhotoWorkspaceFreeSpaceText));
        }
    }

    public long? VideoWorkspaceAvailableBytes
    {
        get => _videoWorkspaceAvailableBytes;
        private set
        {
            if (!SetProperty(ref _videoWorkspaceAvailableBytes, value))
            {
                return;
            }

            OnPropertyChanged(nameof(VideoWorkspaceFreeSpaceText));
        }
    }

    public long? PhotoBackupAvailableBytes
    {
        get => _photoBackupAvailableBytes;
        private set
        {
            if (!SetProperty(ref _photoBackupAvailableBytes, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PhotoBackupFreeSpaceText));
        }
    }

    public long? VideoBackupAvailableBytes
    {
        get => _videoBackupAvailableBytes;
        private set
        {
            if (!SetProperty(ref _videoBackupAvailableBytes, value))
            {
                return;
            }

            OnPropertyChanged(nameof(VideoBackupFreeSpaceText));
        }
    }

    public string PhotoWorkspaceFreeSpaceText => FormatWorkspaceFreeSpace(PhotoWorkspaceAvailableBytes);

    public string VideoWorkspaceFreeSpaceText => FormatWorkspaceFreeSpace(VideoWorkspaceAvailableBytes);

    public string PhotoBackupFreeSpaceText => FormatWorkspaceFreeSpace(PhotoBackupAvailableBytes);

    public string VideoBackupFreeSpaceText => FormatWorkspaceFreeSpace(VideoBackupAvailableBytes);

    public string BackupCheckStatusText
    {
        get => _backupCheckStatusText;
        private set => SetProperty(ref _backupCheckStatusText, value);
    }

    /// <summary>
    /// With no result yet, or a result that has differences, the difference title, failure brush
    /// and cross icon are used.
    /// </summary>
    public string BackupCheckTitle =>
        _backupVerificationResult?.IsMatch == true
            ? _localization.Get("BackupCheckMatchTitle")
            : _localization.Get("BackupCheckDifferenceTitle");

    /// <summary>
    /// Empty until a check has finished; after that it is formatted from the result's file counts
    /// and number of differences.
    /// </summary>
    public string BackupCheckSummary =>
        _backupVerificationResult is null
            ? string.Empty
            : _localization.Format(
                "BackupCheckSummary",
                _backupVerificationResult.WorkspaceFileCount,
                _backupVerificationResult.BackupFileCount,
                _backupVerificationResult.MatchedFileCount,
                _backupVerificationResult.Differences.Count);

    public string BackupCheckDetails => BuildBackupCheckDetails();

    /// <summary>
    /// Lifted comparison, so the value is false when there is no result.
    /// </summary>
    public bool HasBackupCheckDetails => _backupVerificationResult?.Differences.Count > 0;

    public IBrush BackupCheckBorderBrush =>
        _backupVerificationResult?.IsMatch == true
            ? SuccessfulImportBorderBrush
            : FailedImportBorderBrush;

    public string BackupCheckResultIcon =>
        _backupVerificationResult?.IsMatch == true ? "✓" : "✕";

    /// <summary>
    /// Both workspaces must be set and must not resolve to the same folder; backups are not
    /// required. Imports, backup checks and the startup panel choice depend on this.
    /// </summary>
    public bool SettingsAreConfigured =>
        !string.IsNullOrWhiteSpace(PhotoWorkspacePath) &&
        !string.IsNullOrWhiteSpace(VideoWorkspacePath) &&
        !PathsEqual(PhotoWorkspacePath, VideoWorkspacePath);

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string LastUpdatedText
    {
        get => _lastUpdatedText;
        private set => SetProperty(ref _lastUpdatedText, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public string SettingsStatusText
    {
        get => _settingsStatusText;
        private set => SetProperty(ref _settingsStatusText, value);
    }

    public string ImportProgressText
    {
        get => _importProgressText;
        private set => SetProperty(ref _importProgressText, value);
    }

    public string FolderSearchStatusText
    {
        get => _folderSearchStatusText;
        private set => SetProperty(ref _folderSearchStatusText, value);
    }

    public string DestinationFolderStatusText
    {
        get => _destinationFolderStatusText;
        private set => SetProperty(ref _destinationFolderStatusText, value);
    }

    public string FileImportStatusText
    {
        get => _fileImportStatusText;
        private set => SetProperty(ref _fileImportStatusText, value);
    }

    public string BackupOperationStatusText
    {
        get => _backupOperationStatusText;
        private set => SetProperty(ref _backupOperationStatusText, value);
    }

    public string ProgressDetailText
    {
        get => _progressDetailText;
        private set => SetProperty(ref _progressDetailText, value);
    }

    public string EstimatedTimeText
    {
        get => _estimatedTimeText;
        private set => SetProperty(ref _estimatedTimeText, value);
    }

    public double ImportProgress
    {
        get => _importProgress;
        private set => SetProperty(ref _importProgress, value);
    }

    public int CopiedCount
    {
        get => _copiedCount;
        private set => SetProperty(ref _copiedCount, value);
    }

    public int ExistingCount
    {
        get => _existingCount;
        private set => SetProperty(ref _existingCount, value);
    }

    public int FailedCount
    {
        get => _failedCount;
        private set => SetProperty(ref _failedCount, value);
    }

    public int FoundMediaCount
    {
        get => _foundMediaCount;
        private set
        {
            if (!SetProperty(ref _foundMediaCount, value)) return;
            OnPropertyChanged(nameof(ResultCountText));
        }
    }

    public int SourcePhotoCount
    {
        get => _sourcePhotoCount;
        private set
        {
            if (SetProperty(ref _sourcePhotoCount, value)) OnPropertyChanged(nameof(SourceMediaSummaryText));
        }
    }

    public int SourceVideoCount
    {
        get => _sourceVideoCount;
        private set
        {
            if (SetProperty(ref _sourceVideoCount, value)) OnPropertyChanged(nameof(SourceMediaSummaryText));
        }
    }

    public int SourceAudioCount
    {
        get => _sourceAudioCount;
        private set
        {
            if (SetProperty(ref _sourceAudioCount, value)) OnPropertyChanged(nameof(SourceMediaSummaryText));
        }
    }

    public int ProcessedCount
    {
        get => _processedCount;
        private set => SetProperty(ref _processedCount, value);
    }

    public int BackupCopiedCount
    {
        get => _backupCopiedCount;
        private set
        {
            if (!SetProperty(ref _backupCopiedCount, value)) return;
            OnPropertyChanged(nameof(BackupImportSummaryText));
        }
    }

    public int BackupExistingCount
    {
        get => _backupExistingCount;
        private set
        {
            if (!SetProperty(ref _backupExistingCount, value)) return;
            OnPropertyChanged(nameof(BackupImportSummaryText));
        }
    }

    public int BackupFailedCount
    {
        get => _backupFailedCount;
        private set
        {
            if (!SetProperty(ref _backupFailedCount, value)) return;
            OnPropertyChanged(nameof(BackupImportSummaryText));
        }
    }

    public int CompanionCopiedCount
    {
        get => _companionCopiedCount;
        private set
        {
            if (!SetProperty(ref _companionCopiedCount, value)) return;
            OnPropertyChanged(nameof(CompanionImportSummaryText));
            OnPropertyChanged(nameof(HasCompanionResults));
        }
    }

    public int CompanionExistingCount
    {
        get => _companionExistingCount;
        private set
        {
            if (!SetProperty(ref _companionExistingCount, value)) return;
            OnPropertyChanged(nameof(CompanionImportSummaryText));
            OnPropertyChanged(nameof(HasCompanionResults));
        }
    }

    public int CompanionFailedCount
    {
        get => _companionFailedCount;
        private set
        {
            if (!SetProperty(ref _companionFailedCount, value)) return;
            OnPropertyChanged(nameof(CompanionImportSummaryText));
            OnPropertyChanged(nameof(HasCompanionResults));
        }
    }

    public long CopiedBytes
    {
        get => _copiedBytes;
        private set
        {
            if (!SetProperty(ref _copiedBytes, value)) return;
            OnPropertyChanged(nameof(CopiedBytesText));
        }
    }

    public long BackupCopiedBytes
    {
        get => _backupCopiedBytes;
        private set
        {
            if (!SetProperty(ref _backupCopiedBytes, value)) return;
            OnPropertyChanged(nameof(BackupImportSummaryText));
        }
    }

    public long CompanionCopiedBytes
    {
        get => _companionCopiedBytes;
        private set
        {
            if (!SetProperty(ref _companionCopiedBytes, value)) return;
            OnPropertyChanged(nameof(CompanionImportSummaryText));
        }
    }

    public IBrush ImportStatusBorderBrush
    {
        get => _importStatusBorderBrush;
        private set => SetProperty(ref _importStatusBorderBrush, value);
    }

    public string ImportStatusIcon
    {
        get => _importStatusIcon;
        private set
        {
            if (SetProperty(ref _importStatusIcon, value))
            {
                OnPropertyChanged(nameof(HasImportStatusIcon));
            }
        }
    }

    public string CopiedBytesText => FormatBytes(CopiedBytes);
    public bool HasImportStatusIcon => !string.IsNullOrEmpty(ImportStatusIcon);
    public bool HasSelectedDevice => SelectedDevice is not null;
    public bool HasDevices => Devices.Count > 0;
    /// <summary>
    /// Drives the empty-state message, which should stay hidden while a scan is running.
    /// </summary>
    public bool HasNoDevices => Devices.Count == 0 && !IsBusy;
    public bool HasImportResults => ImportFolderGroups.Count > 0;
    public bool HasSourceMediaSummaries
        => SourceMediaSummaries.Count > 0;
    public bool HasCompanionResults
        => CompanionCopiedCount + CompanionExistingCount + CompanionFailedCount > 0;

    /// <summary>
    /// Picks the singular or plural resource; for example, 1 gives CardCountOne, while 0 or 3 give
    /// CardCountMany.
    /// </summary>
    public string CardCountText => _localization.Format(Devices.Count == 1 ? "CardCountOne" : "CardCountMany", Devices.Count);

    /// <summary>
    /// Two localized parts joined by a middle dot, media found and files processed, each with its
    /// own singular or plural choice.
    /// </summary>
    public string ResultCountText => _localization.Format(FoundMediaCount == 1 ? "FoundMediaCountOne" : "FoundMediaCountMany", FoundMediaCount)
        + " · " + _localization.Format(ProcessedCount == 1 ? "ResultCountOne" : "ResultCountMany", ProcessedCount);
    public string SourceMediaSummaryText => _localization.Format(
        HasSourceMediaSummaries && !_sourceScanComplete ? "SourceMediaSummaryScanning" : "SourceMediaSummary",
        SourcePhotoCount,
        SourceVideoCount,
        SourceAudioCount);
    public string BackupImportSummaryText => _localization.Format(
        "BackupImportSummary",
        BackupCopiedCount,
        BackupExistingCount,
        BackupFailedCount,
        FormatBytes(BackupCopiedBytes));
    public string CompanionImportSummaryText => _localization.Format(
        "CompanionImportSummary",
        CompanionCopiedCount,
        CompanionExistingCount,
        CompanionFailedCount,
        FormatBytes(CompanionCopiedBytes));

    /// <summary>
    /// Settings are loaded and normalized before any property is assigned, so inconsistent
    /// Lightroom flags and undefined proxy values never reach the UI. The video-bot check and the
    /// first card scan run last.
    /// </summary>
    private async Task InitializeAsync()
    {
        _savedSettings = await _settingsService.LoadAsync();
        // Clears preview and export flags whose prerequisites are off, and replaces proxy enum
        // values that are not defined.
        _savedSettings = NormalizeWorkflowSettings(_savedSettings);
        var languageCode = LocalizationService.NormalizeLanguageCode(_savedSettings.LanguageCode);
        // Single needs the normalized code to match exactly one entry of SupportedLanguages.
        SelectedLanguage = SupportedLanguages.Single(language => language.Code == languageCode);
        PhotoWorkspacePath = _savedSettings.PhotoWorkspacePath;
        VideoWorkspacePath = _savedSettings.VideoWorkspacePath;
        PhotoBackupPath = _savedSettings.PhotoBackupPath;
        VideoBackupPath = _savedSettings.VideoBackupPath;
        IsCreateProxy = _savedSettings.CreateProxy;
        IsCreateSmartEdit = _savedSettings.CreateSmartEdit;
        IsCreateLightroomCatalog = _savedSettings.CreateLightroomCatalog;
        IsBuildLightroomPreviews = _savedSettings.BuildLightroomPreviews;
        // Assigned after the catalog and preview flags because this setter keeps true only when
        // export is available.
        IsExportLightroomJpg = _savedSettings.ExportLightroomJpg;
        Lightroom.Load(_savedSettings.LightroomPresetPath);
        FolderNaming.Load(_savedSettings.FolderNamingPreset, _savedSettings.FolderCustomText);
        BackupCheckStatusText = HasAnyBackupConfigured
            ? _localization.Get("BackupCheckReady")
            : string.Empty;
        // When the workspace settings are incomplete, the app opens on the settings panel instead
        // of the dashboard.
        IsSettingsOpen = !SettingsAreConfigured;

        if (IsSettingsOpen)
        {
            StatusText = _localization.Get("StatusConfigureWorkspaces");
        }

        await RefreshVideoBotInstallationAsync();
        await FindCardsAsync();
    }

    /// <summary>
    /// Scans storage devices again and rebuilds Devices. Sources that were selected before stay
    /// selected where their root path is still listed; otherwise the first listed source is
    /// selected.
    /// </summary>
    private async Task FindCardsAsync()
    {
        IsBusy = true;
        HasError = false;
        ErrorText = string.Empty;
        ImportStatusBorderBrush = NeutralImportBorderBrush;
        ImportStatusIcon = string.Empty;
        StatusText = _localization.Get("StatusSearchingCards");
        // Root paths compare without case on Windows and exactly elsewhere, matching PathsEqual.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Captured before the lists are rebuilt, because clearing SelectedDevices below loses the
        // old selection.
        var previousRoots = SelectedDevices.Select(device => device.RootPath).ToHashSet(comparer);
        // When the selection list is empty but a current device exists, its root is still
        // remembered.
        if (previousRoots.Count == 0 && SelectedDevice is not null)
        {
            previousRoots.Add(SelectedDevice.RootPath);
        }

        try
        {
            var detectedDevices = await _deviceDetector.DetectAsync();
            // Lists only ready, removable, non-virtual devices, smallest first. A device with no
            // known size sorts last through long.MaxValue. Memory cards come before other devices
            // of the same size, and the root path breaks any remaining tie.
            var changedDevices = detectedDevices
                .Where(device => device.IsReady && device.IsRemovable && !device.IsVirtualOrCloud)
                .OrderBy(device => device.TotalBytes ?? long.MaxValue)
                .ThenByDescending(device => device.IsMemoryCard)
                .ThenBy(device => device.RootPath, StringComparer.OrdinalIgnoreCase)
                .Select(device => new StorageDeviceItemViewModel(device, _localization, OpenFolder))
                .ToArray();

            Devices.Clear();
            foreach (var device in changedDevices)
            {
                Devices.Add(device);
            }
            // Folders dropped on the window stay listed beside the cards while they exist.
            _droppedSources.RemoveAll(source => !Directory.Exists(source.RootPath));
            // A dropped folder is skipped when detection already lists the same root.
            foreach (var source in _droppedSources.Where(source => !Devices.Any(device => PathsEqual(device.RootPath, source.RootPath))))
            {
                Devices.Add(source);
            }
            // Clearing raises a reset with no new items, so OnSelectedDevicesChanged sets
            // SelectedDevice to null. Each Add that follows then makes the added device current.
            SelectedDevices.Clear();
            foreach (var device in Devices.Where(device => previousRoots.Contains(device.RootPath)))
            {
                SelectedDevices.Add(device);
            }
            if (SelectedDevices.Count == 0)
            {
                var firstDevice = Devices.FirstOrDefault();
                if (firstDevice is not null)
                {
                    SelectedDevices.Add(firstDevice);
                }
            }
            // Replaces the "last added" rule, so after a scan the first selected source is the
            // current one.
            SelectedDevice = SelectedDevices.FirstOrDefault();
            StatusText = Devices.Count == 0
                ? _localization.Get("StatusNoCards")
                : _localization.Format(Devices.Count == 1 ? "StatusFoundOne" : "StatusFoundMany", Devices.Count);
            _lastScanAt = DateTime.Now;
            // The scan time is kept in _lastScanAt so OnLanguageChanged can format it again in the
            // new language.
            LastUpdatedText = _localization.Format("LastScanFormat", _lastScanAt.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format("ErrorCardSearch", exception.Message);
            StatusText = _localization.Get("StatusSearchFailed");
        }
        finally
        {
            // Runs on success and on failure, so the UI unlocks and the device-count properties
            // reflect the rebuilt list.
            IsBusy = false;
            NotifyDeviceCollectionProperties();
        }
    }

    /// <summary>
    /// Runs one import of all selected sources. It confirms large sources, validates or replaces
    /// the target folders, and calls the import service with live progress. At the end it turns the
    /// result into folder groups, counters, status text and accumulated error text.
    /// </summary>
    private async Task SmartImportAsync()
    {
        if (_sessionEnded) return;
        // A snapshot, so selection changes made later cannot alter the sources of this run.
        var selectedDevices = SelectedDevices.ToArray();
        if (selectedDevices.Length == 0 || !SettingsAreConfigured)
        {
            return;
        }

        // The large-storage dialog is awaited before IsBusy is set, and the session may have ended
        // while the dialog was open.
        if (!await ConfirmLargeStorageSelectionAsync(selectedDevices) || _sessionEnded)
        {
            StatusText = _localization.Get("StatusImportNotStarted");
            return;
        }

        IsBusy = true;
        HasError = false;
        ErrorText = string.Empty;
        CancellationTokenSource? cancellationSource = null;
        // Keep-awake lease for the duration of the import, released in the finally block.
        IDisposable? keepAwakeLease = null;

        try
        {
            // May show dialogs or folder pickers and save replaced paths. When it returns false,
            // it has already set the error and status texts.
            if (!await ValidateTargetWorkspacesAsync())
            {
                return;
            }
            if (_sessionEnded) return;

            cancellationSource = new CancellationTokenSource();
            // Published so that StopImport and CancelActiveOperations can cancel this run.
            _importCancellationSource = cancellationSource;
            IsStoppingImport = false;
            IsImporting = true;
            ImportStatusBorderBrush = NeutralImportBorderBrush;
            ImportStatusIcon = string.Empty;
            ImportFolderGroups.Clear();
            // Cleared so that a failure in this run leaves nothing for RetryPreviewsAsync to
            // resume.
            _lastImportRequest = null;
            _lastImportResult = null;
            // Passing an empty list clears the task rows.
            UpdatePostImportTasks([]);
            ResetSummary();
            // Each source gets a summary row up front, labelled with its volume label. Progress
            // reports later find the row by root path.
            foreach (var device in selectedDevices)
            {
                SourceMediaSummaries.Add(new(device.RootPath, device.VolumeLabel));
            }
            OnPropertyChanged(nameof(HasSourceMediaSummaries));
            OnPropertyChanged(nameof(SourceMediaSummaryText));
            ImportProgressText = _localization.Get("ProgressPreparing");
            FolderSearchStatusText = string.Empty;
            DestinationFolderStatusText = string.Empty;
            FileImportStatusText = string.Empty;
            BackupOperationStatusText = string.Empty;
            ProgressDetailText = string.Empty;
            EstimatedTimeText = string.Empty;

            var progress = new Progress<SmartImportProgress>(UpdateImportProgress);
            keepAwakeLease = KeepAwake.Acquire("Ralrivo Smart Import");
            // The dependent options are combined here as well: previews need the catalog option,
            // and export needs both plus the bundled component. Proxy, smart-edit, naming and
            // preset values come from the saved settings, while the Lightroom toggles come from
            // the live properties.
            var request = new SmartImportRequest
            {
                SourceRootPath = selectedDevices[0].RootPath,
                SourceRootPaths = selectedDevices.Select(device => device.RootPath).ToArray(),
                PhotoWorkspacePath = PhotoWorkspacePath,
                VideoWorkspacePath = VideoWorkspacePath,
                PhotoBackupPath = PhotoBackupPath,
                VideoBackupPath = VideoBackupPath,
                ImportDate = DateTime.Today,
                FolderNamingPreset = _savedSettings.FolderNamingPreset,
                FolderCustomText = _savedSettings.FolderCustomText,
                CreateLightroomCatalog = IsCreateLightroomCatalog,
                BuildLightroomPreviews = IsCreateLightroomCatalog && IsBuildLightroomPreviews,
                ExportLightroomJpg = IsLightroomExportAvailable && IsCreateLightroomCatalog && IsBuildLightroomPreviews && IsExportLightroomJpg,
                LightroomPresetPath = _savedSettings.LightroomPresetPath,
                CreateProxy = _savedSettings.CreateProxy,
                CreateSmartEdit = _savedSettings.CreateSmartEdit,
                ProxyCodec = _savedSettings.ProxyCodec,
                ProxyResolution = _savedSettings.ProxyResolution,
                ProxyStorageLocation = _savedSettings.ProxyStorageLocation
            };
            // Stored before the call. RetryPreviewsAsync uses it only once _lastImportResult is
            // also set, which happens only when ImportAsync returns.
            _lastImportRequest = request;
            var result = await _smartImportService.ImportAsync(request, progress, cancellationSource.Token);
            _lastImportResult = result;

            var groupComparer = OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal;
            // Companion files are grouped together with the main files.
            var allImportedFiles = result.Files.Concat(result.CompanionFiles).ToArray();

            // Makes one group per destination folder. The key comparer follows the platform's case
            // rules for paths, and groups with a blank destination come after all named folders.
            foreach (var group in allImportedFiles
                .GroupBy(file => file.DestinationPath, groupComparer)
                .OrderBy(group => string.IsNullOrWhiteSpace(group.Key) ? 1 : 0)
                .ThenBy(group => group.Key, groupComparer))
            {
                ImportFolderGroups.Add(new ImportFolderGroupViewModel(
                    group.Key,
                    group,
                    _localization,
                    OpenFolder));
            }

            // Backup groups include only files that have a backup status and a backup path. They
            // are grouped by the folder of the backup file and added after the workspace groups.
            var backupGroups = allImportedFiles
                .Where(file => file.BackupStatus.HasValue && !string.IsNullOrWhiteSpace(file.BackupFilePath))
                .GroupBy(
                    file => Path.GetDirectoryName(file.BackupFilePath) ?? string.Empty,
                    groupComparer)
                .OrderBy(group => string.IsNullOrWhiteSpace(group.Key) ? 1 : 0)
                .ThenBy(group => group.Key, groupComparer);

            foreach (var group in backupGroups)
            {
                ImportFolderGroups.Add(new ImportFolderGroupViewModel(
                    group.Key,
                    group,
                    _localization,
                    OpenFolder,
                    isBackupGroup: true));
            }

            CopiedCount = result.CopiedCount;
            ExistingCount = result.ExistingCount;
            FailedCount = result.FailedCount;
            // These counts use result.Files only; companion files are reported through the
            // Companion counters.
            FoundMediaCount = result.Files.Count;
            SourcePhotoCount = result.Files.Count(file => file.Kind == MediaFileKind.Photo);
            SourceVideoCount = result.Files.Count(file => file.Kind == MediaFileKind.Video);
            SourceAudioCount = result.Files.Count(file => file.Kind == MediaFileKind.Audio);
            UpdateSourceMediaSummaries(result.SourceMediaSummaries);
            // The final result ends the scanning state even if no progress report did.
            _sourceScanComplete = true;
            OnPropertyChanged(nameof(SourceMediaSummaryText));
            ProcessedCount = result.Files.Count;
            CopiedBytes = result.CopiedBytes;
            BackupCopiedCount = result.BackupCopiedCount;
            BackupExistingCount = result.BackupExistingCount;
            BackupFailedCount = result.BackupFailedCount;
            BackupCopiedBytes = result.BackupCopiedBytes;
            CompanionCopiedCount = result.CompanionCopiedCount;
            CompanionExistingCount = result.CompanionExistingCount;
            CompanionFailedCount = result.CompanionFailedCount;
            CompanionCopiedBytes = result.CompanionCopiedBytes;
            // A full bar on completion, replaced below when the task queue is paused.
            ImportProgress = 1;
            ImportProgressText = result.Files.Count == 0
                ? _localization.Get("ProgressNoMedia")
                : _localization.Format("ProgressComplete", result.Files.Count);
            FileImportStatusText = result.Files.Count == 0
                ? string.Empty
                : _localization.Format("ProgressProcessed", result.Files.Count, result.Files.Count);
            BackupOperationStatusText = HasAnyBackupConfigured
                ? BackupImportSummaryText
                : string.Empty;
            ProgressDetailText = string.Empty;
            EstimatedTimeText = string.Empty;
            StatusText = _localization.Format("StatusImportComplete", CopiedCount, ExistingCount, FailedCount);
            // Border and icon follow result.HasFailures; errors from post-import steps are added
            // to ErrorText separately below.
            ImportStatusBorderBrush = result.HasFailures
                ? FailedImportBorderBrush
                : SuccessfulImportBorderBrush;
            ImportStatusIcon = result.HasFailures ? "✕" : "✓";
            UpdatePostImportTasks(result.PostImportTasks);
            // A paused queue shows the share of finished tasks instead of a full bar; for example,
            // 2 of 4 finished gives 0.5. PostImportTasks cannot be empty here, because
            // IsPreviewQueuePaused needs a matching task.
            if (IsPreviewQueuePaused)
            {
                ImportProgressText = _localization.Get("QueuePaused");
                ProgressDetailText = PostImportQueueSummary;
                ImportProgress = PostImportTasks.Count(item => item.Task.IsFinished) / (double)PostImportTasks.Count;
            }
            // Proxy and smart-edit failures start the error text, with one "folder: error" line
            // per failed task.
            var failedWorkflowFolders = result.PostImportTasks
                .Where(task => task.Kind is PostImportTaskKind.CreateProxy or PostImportTaskKind.CreateSmartEdit && task.Status == PostImportTaskStatus.Failed)
                .ToArray();
            if (failedWorkflowFolders.Length > 0)
            {
                HasError = true;
                ErrorText = _localization.Format("ErrorHootHootWorkflow",
                    string.Join(Environment.NewLine, failedWorkflowFolders.Select(task => $"{task.FolderPath}: {task.Error}")));
            }
            if (result.LightroomPreviews.Count > 0)
            {
                StatusText += " · "
                    + _localization.Format("LightroomPreviewSummary",
                        result.LightroomPreviews.Sum(preview => preview.StandardCount),
                        result.LightroomPreviews.Sum(preview => preview.SmartCount));
                var previewFailures = result.LightroomPreviews
                    .Where(preview => !preview.Succeeded)
                    .ToArray();
                if (previewFailures.Length > 0)
                {
                    HasError = true;
                    // Appended to any earlier error text. The Where drops an empty first part, so
                    // the message never starts with a blank line.
                    ErrorText = string.Join(Environment.NewLine,
                        new[]
                        {
                            ErrorText,
                            _localization.Format("ErrorLightroomPreviews",
                                string.Join(Environment.NewLine, previewFailures.Select(error => $"{error.CatalogPath}: {error.Error}")))
                        }.Where(text => !string.IsNullOrEmpty(text)));
                }
            }
            // Failed JPG-export tasks are appended as plain "folder: error" lines with no
            // localized heading.
            var failedLightroomExports = result.PostImportTasks
                .Where(task => task.Kind == PostImportTaskKind.ExportJpg && task.Status == PostImportTaskStatus.Failed)
                .ToArray();
            if (failedLightroomExports.Length > 0)
            {
                HasError = true;
                ErrorText = string.Join(Environment.NewLine,
                    new[] { ErrorText }.Concat(failedLightroomExports.Select(task => $"{task.FolderPath}: {task.Error}"))
                        .Where(text => !string.IsNullOrEmpty(text)));
            }
            if (result.LightroomCatalogs.Count > 0)
            {
                // The summary counts only the catalogs that received new photos.
                StatusText += " · "
                    + _localization.Format("LightroomCatalogSummary",
                        result.LightroomCatalogs.Count(catalog => catalog.HasNewPhotos));
                var catalogFailures = result.LightroomCatalogs
                    .Where(catalog => catalog.Status == LightroomCatalogStatus.Failed)
                    .ToArray();
                if (catalogFailures.Length > 0)
                {
                    HasError = true;
                    ErrorText = string.Join(Environment.NewLine,
                        new[]
                        {
                            ErrorText,
                            _localization.Format("ErrorLightroomCatalog",
                                string.Join(Environment.NewLine, catalogFailures.Select(error => $"{error.CatalogPath}: {error.Error}")))
                        }.Where(text => !string.IsNullOrEmpty(text)));
                }
            }
        }
        catch (OperationCanceledException) when (cancellationSource?.IsCancellationRequested == true)
        {
            // Only a cancellation requested through this run's own token counts as a stop. Any
            // other cancellation falls through to the generic handler and is shown as a failure.
            ImportProgressText = _localization.Get("ProgressStopped");
            FileImportStatusText = _localization.Get("ProgressStopped");
            EstimatedTimeText = string.Empty;
            StatusText = _localization.Get("StatusImportStopped");
            ImportStatusBorderBrush = NeutralImportBorderBrush;
            ImportStatusIcon = string.Empty;
        }
        catch (InsufficientWorkspaceSpaceException exception)
        {
            // The import service reports a destination without enough room. The message names that
            // destination and gives the required, available and missing sizes.
            var destinationName = GetDestinationName(exception);
            HasError = true;
            ErrorText = _localization.Format(
                "ErrorInsufficientWorkspaceSpace",
                destinationName,
                exception.WorkspacePath,
                FormatBytes(exception.RequiredBytes),
                FormatBytes(exception.AvailableBytes),
                FormatBytes(exception.MissingBytes));
            ImportProgressText = _localization.Get("ProgressStopped");
            FileImportStatusText = _localization.Get("ProgressStopped");
            EstimatedTimeText = string.Empty;
            StatusText = _localization.Get("StatusInsufficientWorkspaceSpace");
            ImportStatusBorderBrush = FailedImportBorderBrush;
            ImportStatusIcon = "✕";
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format("ErrorSmartImport", exception.Message);
            ImportProgressText = _localization.Get("ProgressStopped");
            FileImportStatusText = _localization.Get("ProgressStopped");
            StatusText = _localization.Get("StatusImportFailed");
            ImportStatusBorderBrush = FailedImportBorderBrush;
            ImportStatusIcon = "✕";
        }
        finally
        {
            // Cleanup runs on every path. The keep-awake lease is released, the shared
            // cancellation field is cleared only if it still holds this run's source, the source
            // is disposed, and the stop, import and busy flags are reset so commands become
            // available again.
            keepAwakeLease?.Dispose();
            if (ReferenceEquals(_importCancellationSource, cancellationSource))
            {
                _importCancellationSource = null;
            }

            cancellationSource?.Dispose();
            IsStoppingImport = false;
            IsImporting = false;
            IsBusy = false;
            // Free space is read again because the import has used disk space.
            RefreshWorkspaceStorageInfo();
            OnPropertyChanged(nameof(HasImportResults));
            OnPropertyChanged(nameof(ResultCountText));
        }
    }


    /// <summary>
    /// Resumes the post-import queue of the last import with a new cancellation source. It sets the
    /// same busy, importing and stop flags as an import, so StopImport works here too.
    /// </summary>
    private async Task RetryPreviewsAsync()
    {
        if (_lastImportRequest is null || _lastImportResult is null || IsBusy || _sessionEnded)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        try
        {
            // The lease is released when the outer try block ends, before the cancellation source
            // is disposed.
            using var keepAwake = KeepAwake.Acquire("Ralrivo preview queue");
            _importCancellationSource = cancellation;
            IsBusy = true;
            IsImporting = true;
            IsStoppingImport = false;
            HasError = false;
            ErrorText = string.Empty;
            ImportStatusBorderBrush = NeutralImportBorderBrush;
            ImportStatusIcon = string.Empty;
            try
            {
                var progress = new Progress<SmartImportProgress>(UpdateImportProgress);
                // A new runner is built for each retry from the services this view model holds.
                var result = await new PostImportQueueRunner(
                    _lightroomPreviews,
                    _hootHootLauncher,
                    _lightroomExports,
                    _cloudCatalogs)
                    .ResumeAsync(_lastImportRequest, _lastImportResult, progress, cancellation.Token);
                _lastImportResult = result;
                UpdatePostImportTasks(result.PostImportTasks);
                // Shows "paused" again if a catalog, preview or export task failed or was
                // cancelled again; otherwise it shows the queue summary.
                ImportProgressText = IsPreviewQueuePaused
                    ? _localization.Get("QueuePaused")
                    : PostImportQueueSummary;
                StatusText = ImportProgressText;
                ImportStatusBorderBrush = result.HasFailures
                    ? FailedImportBorderBrush
                    : SuccessfulImportBorderBrush;
                ImportStatusIcon = result.HasFailures ? "✕" : "✓";
                // Every failed task is listed, not only the Lightroom ones, and the list replaces
                // any earlier error text.
                var failures = result.PostImportTasks
                    .Where(task => task.Status == PostImportTaskStatus.Failed)
                    .ToArray();
                if (failures.Length > 0)
                {
                    HasError = true;
                    ErrorText = string.Join(Environment.NewLine,
                        failures.Select(task => $"{task.FolderPath}: {task.Error}"));
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Keeps the task states as the progress callback last reported them, so the next
                // retry resumes from where this one stopped and not from the older result.
                _lastImportResult = _lastImportResult with
                {
                    PostImportTasks = PostImportTasks.Select(item => item.Task).ToArray()
                };
                ImportProgressText = _localization.Get("ProgressStopped");
                StatusText = _localization.Get("StatusImportStopped");
            }
            catch (Exception exception)
            {
                HasError = true;
                ErrorText = exception.Message;
            }
            finally
            {
                // Cleared without checking ownership, then the flags are reset so commands become
                // available again.
                _importCancellationSource = null;
                IsStoppingImport = false;
                IsImporting = false;
                IsBusy = false;
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }
    /// <summary>
    /// Returns true at once when no selected source is larger than the threshold. Otherwise it
    /// opens the warning dialog listing the large sources and waits until a dialog command or
    /// CancelActiveOperations completes the pending task. A source of unknown size is never
    /// flagged, because a lifted comparison with null is false.
    /// </summary>
    private async Task<bool> ConfirmLargeStorageSelectionAsync(
        IReadOnlyCollection<StorageDeviceItemViewModel> selectedDevices)
    {
        var largeDevices = selectedDevices
            .Where(device => device.TotalBytes > LargeStorageWarningThresholdBytes)
            .ToArray();
        if (largeDevices.Length == 0)
        {
            return true;
        }

        LargeStorageWarningDevices.Clear();
        foreach (var device in largeDevices)
        {
            LargeStorageWarningDevices.Add(device);
        }

        // RunContinuationsAsynchronously stops the waiting import from resuming inline inside the
        // command handler that calls TrySetResult.
        _largeStorageConfirmation = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        IsLargeStorageWarningOpen = true;
        StatusText = _localization.Get("StatusConfirmLargeStorage");
        return await _largeStorageConfirmation.Task;
    }

    /// <summary>
    /// Ignores a second click after the dialog has closed. The field is detached before the task is
    /// completed, so no stale source stays behind.
    /// </summary>
    private void ResolveLargeStorageConfirmation(bool shouldContinue)
    {
        if (!IsLargeStorageWarningOpen)
        {
            return;
        }

        IsLargeStorageWarningOpen = false;
        var confirmation = _largeStorageConfirmation;
        _largeStorageConfirmation = null;
        confirmation?.TrySetResult(shouldContinue);
    }

    private bool CanStopImport() => IsImporting && !IsStoppingImport;

    /// <summary>
    /// Only requests cancellation; the catch and finally blocks of the running workflow reset the
    /// flags and texts.
    /// </summary>
    private void StopImport()
    {
        if (!CanStopImport() || _importCancellationSource is null)
        {
            return;
        }

        IsStoppingImport = true;
        ImportProgressText = _localization.Get("ProgressStopping");
        FileImportStatusText = _localization.Get("ProgressStopping");
        StatusText = _localization.Get("StatusStoppingImport");
        _importCancellationSource.Cancel();
    }

    /// <summary>
    /// Resolves each destination in turn. The photo and video workspaces are required, and backups
    /// are checked only when configured; an empty string means "not configured" and null means
    /// "cancelled". It then checks for overlap and saves any replacement paths before updating the
    /// properties.
    /// </summary>
    private async Task<bool> ValidateTargetWorkspacesAsync()
    {
        StatusText = _localization.Get("StatusValidatingWorkspaces");

        var photoPath = await ResolveTargetWorkspaceAsync(
            PhotoWorkspacePath,
            "PhotoWorkspaceTitle",
            "PickerReplacePhotoWorkspace");
        if (photoPath is null)
        {
            return ReportWorkspaceReplacementCancelled("PhotoWorkspaceTitle", PhotoWorkspacePath);
        }

        var videoPath = await ResolveTargetWorkspaceAsync(
            VideoWorkspacePath,
            "VideoWorkspaceTitle",
            "PickerReplaceVideoWorkspace");
        if (videoPath is null)
        {
            return ReportWorkspaceReplacementCancelled("VideoWorkspaceTitle", VideoWorkspacePath);
        }

        var photoBackupPath = string.IsNullOrWhiteSpace(PhotoBackupPath)
            ? string.Empty
            : await ResolveTargetWorkspaceAsync(
                PhotoBackupPath,
                "PhotoBackupTitle",
                "PickerReplacePhotoBackup");
        if (photoBackupPath is null)
        {
            return ReportWorkspaceReplacementCancelled("PhotoBackupTitle", PhotoBackupPath);
        }

        var videoBackupPath = string.IsNullOrWhiteSpace(VideoBackupPath)
            ? string.Empty
            : await ResolveTargetWorkspaceAsync(
                VideoBackupPath,
                "VideoBackupTitle",
                "PickerReplaceVideoBackup");
        if (videoBackupPath is null)
        {
            return ReportWorkspaceReplacementCancelled("VideoBackupTitle", VideoBackupPath);
        }

        try
        {
            // Checked again after the replacements, because a newly picked folder may overlap
            // another destination.
            ValidateDestinationPaths(photoPath, videoPath, photoBackupPath, videoBackupPath);
        }
        catch (InvalidOperationException exception)
        {
            HasError = true;
            ErrorText = exception.Message;
            StatusText = _localization.Get("StatusImportNotStarted");
            return false;
        }

        // Written to disk before the bound properties change. If the save throws, the exception
        // reaches the generic error handler of SmartImportAsync.
        _savedSettings = _savedSettings with
        {
            PhotoWorkspacePath = photoPath,
            VideoWorkspacePath = videoPath,
            PhotoBackupPath = photoBackupPath,
            VideoBackupPath = videoBackupPath,
            LanguageCode = SelectedLanguage.Code
        };
        await _settingsService.SaveAsync(_savedSettings);

        PhotoWorkspacePath = photoPath;
        VideoWorkspacePath = videoPath;
        PhotoBackupPath = photoBackupPath;
        VideoBackupPath = videoBackupPath;
        StatusText = _localization.Get("StatusReplacementWorkspacesSaved");
        return true;
    }

    /// <summary>
    /// Loops until the candidate folder is ready, and a ready path returns in its full form. For an
    /// unreachable network path, a dialog offers Retry, which validates the same path again,
    /// Cancel, which returns null, or Choose another. Otherwise, or after Choose another, a folder
    /// picker opens at the nearest existing ancestor and its choice becomes the next candidate. A
    /// blank pick, a blank starting path or an ended session returns null.
    /// </summary>
    private async Task<string?> ResolveTargetWorkspaceAsync(string path, string workspaceNameKey, string pickerTitleKey)
    {
        var candidate = path;

        while (!_sessionEnded && !string.IsNullOrWhiteSpace(candidate))
        {
            WorkspaceAccessCheckResult validation;
            try
            {
                validation = await _workspaceAccessValidator.ValidateAsync(candidate);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed path becomes a not-ready result that carries the exception message,
                // instead of ending the import.
                validation = new WorkspaceAccessCheckResult(candidate, false, false, false, exception.Message);
            }

            if (_sessionEnded) return null;
            if (validation.IsReady)
            {
                return Path.GetFullPath(candidate);
            }

            if (NetworkPathDetector.IsNetworkPath(candidate))
            {
                var action = await ShowNetworkWorkspaceDialogAsync(
                    _localization.Get(workspaceNameKey),
                    candidate,
                    validation.ErrorMessage ?? string.Empty);
                // Retry skips the picker and validates the same candidate again.
                if (action == NetworkWorkspaceDialogAction.Retry) continue;
                if (_sessionEnded || action == NetworkWorkspaceDialogAction.Cancel) return null;
            }

            // Both a local folder that is not ready and the Choose-another action reach the picker
            // here.
            StatusText = _localization.Get("StatusWorkspaceMissing");
            var chosenPath = await _folderPicker.PickFolderAsync(
                _localization.Get(pickerTitleKey),
                FindNearestExistingFolder(candidate));

            if (_sessionEnded || string.IsNullOrWhiteSpace(chosenPath))
            {
                return null;
            }

            candidate = chosenPath;
        }

        return null;
    }

    /// <summary>
    /// Opens the dialog and returns a task that one of the dialog commands or
    /// CancelActiveOperations completes.
    /// </summary>
    private Task<NetworkWorkspaceDialogAction> ShowNetworkWorkspaceDialogAsync(string workspaceName, string path, string detail)
    {
        NetworkWorkspaceName = workspaceName;
        NetworkWorkspacePath = path;
        NetworkWorkspaceDetailText = _localization.Format("NetworkWorkspaceUnavailableDetail", detail);
        _networkWorkspaceAction = new TaskCompletionSource<NetworkWorkspaceDialogAction>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        IsNetworkWorkspaceDialogOpen = true;
        StatusText = _localization.Get("StatusNetworkWorkspaceUnavailable");
        return _networkWorkspaceAction.Task;
    }

    /// <summary>
    /// Same guard and detach order as ResolveLargeStorageConfirmation: a call made while the dialog
    /// is closed does nothing.
    /// </summary>
    private void ResolveNetworkWorkspaceDialog(NetworkWorkspaceDialogAction action)
    {
        if (!IsNetworkWorkspaceDialogOpen) return;
        IsNetworkWorkspaceDialogOpen = false;
        var completion = _networkWorkspaceAction;
        _networkWorkspaceAction = null;
        completion?.TrySetResult(action);
    }

    /// <summary>
    /// Leaves the dialog open. It only tries to show the location, then replaces the detail text
    /// with instructions or with the error.
    /// </summary>
    private void OpenNetworkWorkspaceLocation()
    {
        try
        {
            _folderLauncher.OpenNetworkLocation(NetworkWorkspacePath);
            NetworkWorkspaceDetailText = _localization.Get("NetworkWorkspaceOpenInstructions");
        }
        catch (Exception exception)
        {
            NetworkWorkspaceDetailText = _localization.Format("ErrorOpenNetworkLocation", exception.Message);
        }
    }

    private enum NetworkWorkspaceDialogAction { Retry, ChooseAnother, Cancel }

    /// <summary>
    /// Returns false so callers can return its result directly.
    /// </summary>
    private bool ReportWorkspaceReplacementCancelled(string workspaceNameKey, string missingPath)
    {
        HasError = true;
        ErrorText = _localization.Format(
            "ErrorWorkspaceReplacementCancelled",
            _localization.Get(workspaceNameKey),
            missingPath);
        StatusText = _localization.Get("StatusImportNotStarted");
        return false;
    }

    /// <summary>
    /// Walks up from the path to the first directory that exists; for example, a missing
    /// /data/photos/a/b where only /data/photos exists gives /data/photos. It returns null for a
    /// blank or malformed path, or when no ancestor exists.
    /// </summary>
    private static string? FindNearestExistingFolder(string path)
    {
        try
        {
            var directory = string.IsNullOrWhiteSpace(path)
                ? null
                : new DirectoryInfo(Path.GetFullPath(path));

            while (directory is not null && !directory.Exists)
            {
                directory = directory.Parent;
            }

            return directory?.FullName;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Progress callback for the import and for the queue runner; a Progress&lt;T&gt; created on
    /// the UI thread posts it there. The shared fields (source rows, counts, bar, numbers and time
    /// estimate) are updated on every report, and then the phase decides which status lines change.
    /// </summary>
    private void UpdateImportProgress(SmartImportProgress progress)
    {
        UpdateSourceMediaSummaries(progress.SourceMediaSummaries);
        if (progress.SourceScanComplete is { } sourceScanComplete)
        {
            _sourceScanComplete = sourceScanComplete;
            OnPropertyChanged(nameof(SourceMediaSummaryText));
        }
        // When per-kind counts are reported, the found total is their sum; for example, 120
        // photos, 30 videos and no audio count give 150. Otherwise the report's Total is used when
        // it is positive.
        if (progress.SourcePhotoCount is not null && progress.SourceVideoCount is not null)
        {
            SourcePhotoCount = progress.SourcePhotoCount.Value;
            SourceVideoCount = progress.SourceVideoCount.Value;
            SourceAudioCount = progress.SourceAudioCount ?? 0;
            FoundMediaCount = SourcePhotoCount + SourceVideoCount + SourceAudioCount;
        }
        else if (progress.Total > 0)
        {
            FoundMediaCount = progress.Total;
        }
        // Processed over total, clamped to the range 0 to 1; for example, 5 of 20 gives 0.25, and
        // a total of zero gives 0.
        ImportProgress = progress.Total == 0
            ? 0
            : Math.Clamp(progress.Processed / (double)progress.Total, 0, 1);
        ProgressDetailText = progress.Total > 0
            ? _localization.Format("ProgressNumbers", progress.Processed, progress.Total, progress.Percent)
            : string.Empty;
        EstimatedTimeText = FormatEstimatedTime(progress.EstimatedRemaining);

        switch (progress.Phase)
        {
            case SmartImportPhase.ScanningSource:
                // Uses the source's display name when a summary row matches its root path, and the
                // raw path otherwise.
                var sourceName = SourceMediaSummaries
                    .FirstOrDefault(source => PathsEqual(source.SourceRootPath, progress.SourceRootPath))?.DisplayName;
                ImportProgressText = string.IsNullOrWhiteSpace(progress.SourceRootPath)
                    ? _localization.Get("ProgressScanningSource")
                    : _localization.Format(
                        "ProgressScanningDevice",
                        sourceName ?? progress.SourceRootPath);
                FolderSearchStatusText = string.Empty;
                DestinationFolderStatusText = string.Empty;
                FileImportStatusText = string.Empty;
                BackupOperationStatusText = string.Empty;
                break;

            case SmartImportPhase.ReadingCaptureDates:
                ImportProgressText = _localization.Get("ProgressReadingCaptureDates");
                FileImportStatusText = progress.CurrentFile;
                break;

            case SmartImportPhase.CheckingWorkspaceSpace:
                ImportProgressText = _localization.Get("ProgressCheckingWorkspaceSpace");
                FolderSearchStatusText = string.Empty;
                DestinationFolderStatusText = string.Empty;
                FileImportStatusText = string.Empty;
                BackupOperationStatusText = string.Empty;
                break;

            case SmartImportPhase.SearchingExistingFolder:
                ImportProgressText = _localization.Get("ProgressRunning");
                FolderSearchStatusText = _localization.Format(
                    "ProgressSearchingExistingFolder",
                    progress.CurrentFile);
                DestinationFolderStatusText = string.Empty;
                FileImportStatusText = string.Empty;
                break;

            case SmartImportPhase.DestinationFolderResolved:
                // A previous-date folder takes precedence over an existing folder, and a null
                // ExistingFolderFound counts as not found.
                FolderSearchStatusText = _localization.Get(
                    progress.UsedPreviousDateFolder
                        ? "ProgressPreviousDateFolderFound"
                        : progress.ExistingFolderFound == true
                            ? "ProgressExistingFolderFound"
                            : "ProgressExistingFolderNotFound");
                DestinationFolderStatusText = _localization.Format(
                    "ProgressTargetFolder",
                    progress.DestinationPath);
                break;

            case SmartImportPhase.Importing:
                // Processed counts the files already finished, so the file being imported is shown
                // as Processed + 1; for example, 4 done of 10 shows file 5 of 10.
                FileImportStatusText = _localization.Format(
                    "ProgressImportingFile",
                    progress.Processed + 1,
                    progress.Total,
                    progress.CurrentFile);
                break;

            case SmartImportPhase.CheckingBackup:
                // Audio uses the video backup title, just as video does.
                BackupOperationStatusText = _localization.Format(
                    "ProgressCheckingBackup",
                    _localization.Get(
                        progress.WorkspaceKind is MediaFileKind.Video or MediaFileKind.Audio
                            ? "VideoBackupTitle"
                            : "PhotoBackupTitle"),
                    progress.CurrentFile);
                break;

            case SmartImportPhase.ImportingBackup:
                BackupOperationStatusText = _localization.Format(
                    "ProgressImportingBackup",
                    progress.CurrentFile,
                    _localization.Get(
                        progress.WorkspaceKind is MediaFileKind.Video or MediaFileKind.Audio
                            ? "VideoBackupTitle"
                            : "PhotoBackupTitle"));
                break;

            case SmartImportPhase.FileProcessed:
                UpdateLiveSummary(progress);
                FileImportStatusText = _localization.Format(
                    "ProgressProcessedFile",
                    progress.Processed,
                    progress.Total,
                    progress.CurrentFile);
                BackupOperationStatusText = HasAnyBackupConfigured
                    ? BackupImportSummaryText
                    : string.Empty;
                break;


            case SmartImportPhase.RunningPostImportQueue:
                UpdatePostImportTasks(progress.PostImportTasks);
                // The first running task, if there is one, supplies the headline, folder and
                // detail lines.
                var running = PostImportTasks.FirstOrDefault(item => item.Task.Status == PostImportTaskStatus.Running);
                ImportProgressText = running is null
                    ? PostImportQueueSummary
                    : running.Title;
                FolderSearchStatusText = string.Empty;
                DestinationFolderStatusText = running?.FolderPath ?? string.Empty;
                FileImportStatusText = running?.Detail ?? string.Empty;
                ProgressDetailText = PostImportQueueSummary;
                EstimatedTimeText = string.Empty;
                // Here the bar shows the share of finished tasks.
                ImportProgress = PostImportTasks.Count == 0
                    ? 0
                    : PostImportTasks.Count(item => item.Task.IsFinished) / (double)PostImportTasks.Count;
                break;
            case SmartImportPhase.CreatingLightroomCatalog:
                ImportProgressText = _localization.Format("ProgressLightroomCatalog", progress.DestinationPath);
                break;
            case SmartImportPhase.BuildingLightroomPreviews:
                if (progress.LightroomPreview is { } preview)
                {
                    // The stages "opening" and "switching" use the opening text; any other stage
                    // uses the previews text. Both show the catalog's file name.
                    ImportProgressText = _localization.Format(
                        preview.Stage is "opening" or "switching"
                            ? "ProgressOpeningLightroom"
                            : "ProgressLightroomPreviews",
                        Path.GetFileName(preview.CatalogPath));
                    ProgressDetailText = _localization.Format(
                        "ProgressLightroomPreviewCounts",
                        preview.StandardCount,
                        preview.SmartCount,
                        preview.Total);
                    // Standard and smart previews each count toward the total, so the bar is their
                    // sum over twice the total; for example, 100 photos with 100 standard and 50
                    // smart previews gives 150/200 = 0.75.
                    ImportProgress = preview.Total == 0
                        ? 0
                        : (preview.StandardCount + preview.SmartCount) / (2.0 * preview.Total);
                    FileImportStatusText = ProgressDetailText;
                }
                break;

            case SmartImportPhase.Completed:
                UpdateLiveSummary(progress);
                ImportProgressText = _localization.Format(
                    "ProgressProcessed",
                    progress.Processed,
                    progress.Total);
                BackupOperationStatusText = HasAnyBackupConfigured
                    ? BackupImportSummaryText
                    : string.Empty;
                break;
        }
    }

    /// <summary>
    /// Matches summaries to rows by root path and adds rows for unknown sources. Rows created up
    /// front keep their labels, while later reports update their counts.
    /// </summary>
    private void UpdateSourceMediaSummaries(IReadOnlyList<SourceMediaSummary> summaries)
    {
        foreach (var summary in summaries)
        {
            var item = SourceMediaSummaries.FirstOrDefault(candidate => PathsEqual(candidate.SourceRootPath, summary.SourceRootPath));
            if (item is null)
            {
                item = new(summary.SourceRootPath);
                SourceMediaSummaries.Add(item);
                OnPropertyChanged(nameof(HasSourceMediaSummaries));
            }
            item.Update(summary);
        }
    }

    /// <summary>
    /// Copies the running counters from a progress report. The companion counters are set only from
    /// the final result.
    /// </summary>
    private void UpdateLiveSummary(SmartImportProgress progress)
    {
        CopiedCount = progress.CopiedCount;
        ExistingCount = progress.ExistingCount;
        FailedCount = progress.FailedCount;
        ProcessedCount = progress.Processed;
        CopiedBytes = progress.CopiedBytes;
        BackupCopiedCount = progress.BackupCopiedCount;
        BackupExistingCount = progress.BackupExistingCount;
        BackupFailedCount = progress.BackupFailedCount;
        BackupCopiedBytes = progress.BackupCopiedBytes;
        OnPropertyChanged(nameof(ResultCountText));
    }

    /// <summary>
    /// Resets the settings form from _savedSettings before showing it, so unsaved edits from an
    /// earlier visit are discarded.
    /// </summary>
    private void OpenSettings()
    {
        Lightroom.Load(_savedSettings.LightroomPresetPath);
        PhotoWorkspacePath = _savedSettings.PhotoWorkspacePath;
        VideoWorkspacePath = _savedSettings.VideoWorkspacePath;
        PhotoBackupPath = _savedSettings.PhotoBackupPath;
        VideoBackupPath = _savedSettings.VideoBackupPath;
        FolderNaming.Load(_savedSettings.FolderNamingPreset, _savedSettings.FolderCustomText);
        var savedLanguageCode = LocalizationService.NormalizeLanguageCode(_savedSettings.LanguageCode);
        SelectedLanguage = SupportedLanguages.Single(language => language.Code == savedLanguageCode);
        SettingsHasError = false;
        SettingsStatusText = _localization.Get("SettingsChooseDifferent");
        IsSettingsOpen = true;
    }

    /// <summary>
    /// Task rows are keyed by their 1-based Sequence. A task whose Sequence is beyond the current
    /// row count is appended; otherwise it updates row Sequence − 1 in place. For example, with 2
    /// rows, sequence 3 appends a row and sequence 2 updates the second row. Only an empty list
    /// clears the rows.
    /// </summary>
    private void UpdatePostImportTasks(IReadOnlyList<PostImportTask> tasks)
    {
        if (tasks.Count == 0)
        {
            PostImportTasks.Clear();
        }

        foreach (var task in tasks)
        {
            if (task.Sequence > PostImportTasks.Count)
            {
                PostImportTasks.Add(new PostImportTaskItemViewModel(task, _localization));
            }
            else
            {
                PostImportTasks[task.Sequence - 1].Update(task);
            }
        }
        OnPropertyChanged(nameof(HasPostImportTasks));
        OnPropertyChanged(nameof(HasSubmittedVideoTasks));
        OnPropertyChanged(nameof(PostImportQueueSummary));
        OnPropertyChanged(nameof(IsPreviewQueuePaused));
        // Retry depends on IsPreviewQueuePaused, which changes as task states change.
        _retryPreviewsCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Opens the proxy settings window with the saved values, not with unsaved edits.
    /// </summary>
    public ProxySettingsWindowViewModel CreateProxySettingsViewModel()
        => new(_localization, _savedSettings.ProxyCodec, _savedSettings.ProxyResolution, _savedSettings.ProxyStorageLocation);

    public Task<bool> SaveProxyWorkflowEnabledAsync(bool enabled) =>
        SaveWorkflowSettingsAsync(settings => settings with { CreateProxy = enabled });

    public Task<bool> SaveProxyWorkflowSettingsAsync(
        bool enabled,
        HootHootProxyCodec codec,
        HootHootProxyResolution resolution,
        HootHootProxyStorageLocation storageLocation) =>
        SaveWorkflowSettingsAsync(settings => settings with
        {
            CreateProxy = enabled,
            ProxyCodec = codec,
            ProxyResolution = resolution,
            ProxyStorageLocation = storageLocation
        });

    public Task<bool> SaveSmartEditWorkflowEnabledAsync(bool enabled) =>
        SaveWorkflowSettingsAsync(settings => settings with { CreateSmartEdit = enabled });

    /// <summary>
    /// Turning the catalog off also clears previews and export; turning it on restores neither,
    /// they stay as saved.
    /// </summary>
    public Task<bool> SaveLightroomWorkflowEnabledAsync(bool enabled) =>
        SaveWorkflowSettingsAsync(settings => settings with
        {
            CreateLightroomCatalog = enabled,
            BuildLightroomPreviews = enabled && settings.BuildLightroomPreviews,
            ExportLightroomJpg = enabled && settings.ExportLightroomJpg
        });

    /// <summary>
    /// Previews need the catalog. Export stays on only if previews, catalog and export are all on.
    /// </summary>
    public Task<bool> SaveLightroomPreviewsEnabledAsync(bool enabled) =>
        SaveWorkflowSettingsAsync(settings => settings with
        {
            BuildLightroomPreviews = enabled && settings.CreateLightroomCatalog,
            ExportLightroomJpg = enabled && settings.CreateLightroomCatalog && settings.ExportLightroomJpg
        });

    /// <summary>
    /// Export is stored only when the component is bundled and the catalog and preview settings are
    /// already on.
    /// </summary>
    public Task<bool> SaveLightroomExportEnabledAsync(bool enabled) =>
        SaveWorkflowSettingsAsync(settings => settings with
        {
            ExportLightroomJpg = LightroomExportService.IsBundled
                && enabled
                && settings.CreateLightroomCatalog
                && settings.BuildLightroomPreviews
        });

    /// <summary>
    /// Applies an update to the saved settings while holding the gate and writes the result. Only
    /// after a successful write does it adopt the new settings and sync the toggles and Saved*
    /// properties. A failed write leaves _savedSettings unchanged, sets the main error and returns
    /// false.
    /// </summary>
    private async Task<bool> SaveWorkflowSettingsAsync(Func<AppSettings, AppSettings> update)
    {
        await _workflowSettingsGate.WaitAsync();
        try
        {
            var updatedSettings = update(_savedSettings);
            await _settingsService.SaveAsync(updatedSettings);
            _savedSettings = updatedSettings;
            IsCreateProxy = updatedSettings.CreateProxy;
            IsCreateSmartEdit = updatedSettings.CreateSmartEdit;
            IsCreateLightroomCatalog = updatedSettings.CreateLightroomCatalog;
            IsBuildLightroomPreviews = updatedSettings.BuildLightroomPreviews;
            IsExportLightroomJpg = updatedSettings.ExportLightroomJpg;
            OnPropertyChanged(nameof(SavedExportLightroomJpg));
            OnPropertyChanged(nameof(SavedBuildLightroomPreviews));
            OnPropertyChanged(nameof(SavedCreateLightroomCatalog));
            OnPropertyChanged(nameof(SavedCreateProxy));
            OnPropertyChanged(nameof(SavedCreateSmartEdit));
            return true;
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format("ErrorSaveWorkflowSettings", exception.Message);
            return false;
        }
        finally
        {
            _workflowSettingsGate.Release();
        }
    }
    /// <summary>
    /// Discards edits by reloading the form from _savedSettings, as OpenSettings does, and then
    /// hides the panel.
    /// </summary>
    private void CloseSettings()
    {
        Lightroom.Load(_savedSettings.LightroomPresetPath);
        PhotoWorkspacePath = _savedSettings.PhotoWorkspacePath;
        VideoWorkspacePath = _savedSettings.VideoWorkspacePath;
        PhotoBackupPath = _savedSettings.PhotoBackupPath;
        VideoBackupPath = _savedSettings.VideoBackupPath;
        FolderNaming.Load(_savedSettings.FolderNamingPreset, _savedSettings.FolderCustomText);
        var savedLanguageCode = LocalizationService.NormalizeLanguageCode(_savedSettings.LanguageCode);
        SelectedLanguage = SupportedLanguages.Single(language => language.Code == savedLanguageCode);
        SettingsHasError = false;
        IsSettingsOpen = false;
    }

    private void DismissError()
    {
        HasError = false;
        ErrorText = string.Empty;
    }

    /// <summary>
    /// Also passed to device rows and folder-group rows as their open callback. Launch errors go to
    /// the main error banner.
    /// </summary>
    private void OpenFolder(string folderPath)
    {
        try
        {
            _folderLauncher.OpenFolder(folderPath);
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format("ErrorOpenFolder", folderPath, exception.Message);
        }
    }

    /// <summary>
    /// Validates the settings form, creates the folders and saves, and only then copies the
    /// normalized paths back and closes the panel. Any exception, whether from validation, folder
    /// creation or the settings service, is shown in the settings panel's status instead of the
    /// main error.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        SettingsHasError = false;
        await _workflowSettingsGate.WaitAsync();
        try
        {
            // Thrown so that the message goes through the same catch as the other validation
            // errors.
            if (FolderNaming.HasError) throw new InvalidOperationException(FolderNaming.ErrorText);
            // Loaded on a worker thread; any exception while loading the selected preset stops the
            // save.
            await Task.Run(() => LightroomPreset.Load(Lightroom.PresetPath));
            // A blank required workspace throws with a localized message; non-blank paths are
            // trimmed and made absolute.
            var photoPath = NormalizeWorkspacePath(PhotoWorkspacePath, "PhotoWorkspaceTitle");
            var videoPath = NormalizeWorkspacePath(VideoWorkspacePath, "VideoWorkspaceTitle");
            var photoBackupPath = NormalizeOptionalPath(PhotoBackupPath);
            var videoBackupPath = NormalizeOptionalPath(VideoBackupPath);
            ValidateDestinationPaths(photoPath, videoPath, photoBackupPath, videoBackupPath);

            // Folders are created before the settings are written, so a path that cannot be
            // created is never saved.
            Directory.CreateDirectory(photoPath);
            Directory.CreateDirectory(videoPath);
            if (!string.IsNullOrWhiteSpace(photoBackupPath))
            {
                Directory.CreateDirectory(photoBackupPath);
            }

            if (!string.IsNullOrWhiteSpace(videoBackupPath))
            {
                Directory.CreateDirectory(videoBackupPath);
            }

            // The custom folder text is stored trimmed. Proxy and workflow flags are carried over
            // unchanged from _savedSettings.
            var updatedSettings = _savedSettings with
            {
                PhotoWorkspacePath = photoPath,
                VideoWorkspacePath = videoPath,
                PhotoBackupPath = photoBackupPath,
                VideoBackupPath = videoBackupPath,
                LanguageCode = SelectedLanguage.Code,
                FolderNamingPreset = FolderNaming.SelectedPreset,
                FolderCustomText = FolderNaming.CustomText.Trim(),
                LightroomPresetPath = Lightroom.PresetPath
            };
            await _settingsService.SaveAsync(updatedSettings);
            _savedSettings = updatedSettings;
            PhotoWorkspacePath = photoPath;
            VideoWorkspacePath = videoPath;
            PhotoBackupPath = photoBackupPath;
            VideoBackupPath = videoBackupPath;
            BackupCheckStatusText = HasAnyBackupConfigured
                ? _localization.Get("BackupCheckReady")
                : string.Empty;
            SettingsStatusText = _localization.Get("SettingsSaved");
            StatusText = _localization.Get("StatusWorkspacesReady");
            IsSettingsOpen = false;
        }
        catch (Exception exception)
        {
            SettingsHasError = true;
            SettingsStatusText = exception.Message;
        }
        finally
        {
            _workflowSettingsGate.Release();
        }
    }

    /// <summary>
    /// A cancelled picker returns blank and leaves the path unchanged. The picked path is persisted
    /// only by SaveSettingsAsync.
    /// </summary>
    private async Task BrowsePhotoWorkspaceAsync()
    {
        var selectedPath = await _folderPicker.PickFolderAsync(
            _localization.Get("PickerPhotoWorkspace"),
            PhotoWorkspacePath);

        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            PhotoWorkspacePath = selectedPath;
        }
    }

    private async Task BrowseVideoWorkspaceAsync()
    {
        var selectedPath = await _folderPicker.PickFolderAsync(
            _localization.Get("PickerVideoWorkspace"),
            VideoWorkspacePath);

        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            VideoWorkspacePath = selectedPath;
        }
    }

    private async Task BrowsePhotoBackupAsync()
    {
        var selectedPath = await _folderPicker.PickFolderAsync(
            _localization.Get("PickerPhotoBackup"),
            PhotoBackupPath);

        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            PhotoBackupPath = selectedPath;
        }
    }

    private async Task BrowseVideoBackupAsync()
    {
        var selectedPath = await _folderPicker.PickFolderAsync(
            _localization.Get("PickerVideoBackup"),
            VideoBackupPath);

        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            VideoBackupPath = selectedPath;
        }
    }

    /// <summary>
    /// Compares the configured workspaces with their backups through the verification service, with
    /// progress, stop support and a result dialog. Like an import, it holds IsBusy and a keep-awake
    /// lease while it runs.
    /// </summary>
    private async Task CheckBackupAsync()
    {
        if (!CanCheckBackup())
        {
            return;
        }

        IsBusy = true;
        var cancellationSource = new CancellationTokenSource();
        _backupCheckCancellationSource = cancellationSource;
        IsStoppingBackupCheck = false;
        IsCheckingBackup = true;
        HasError = false;
        ErrorText = string.Empty;
        IsBackupCheckResultOpen = false;
        // Clears the previous result, so the dialog properties fall back to their empty state
        // during the check.
        _backupVerificationResult = null;
        NotifyBackupResultProperties();
        BackupCheckStatusText = _localization.Get("BackupCheckStarting");
        StatusText = _localization.Get("BackupCheckStarting");

        IDisposable? keepAwakeLease = null;
        try
        {
            // At most three pairs: photos, plus video and audio, which share the video workspace
            // and the video backup.
            var pairs = new List<BackupVerificationPair>(3);
            if (HasPhotoBackup)
            {
                pairs.Add(new(
                    MediaFileKind.Photo,
                    PhotoWorkspacePath,
                    PhotoBackupPath));
            }

            if (HasVideoBackup)
            {
                pairs.Add(new(
                    MediaFileKind.Video,
                    VideoWorkspacePath,
                    VideoBackupPath));
                pairs.Add(new(
                    MediaFileKind.Audio,
                    VideoWorkspacePath,
                    VideoBackupPath));
            }

            // Shows processed out of total and the current relative path in the backup status
            // line.
            var progress = new Progress<BackupVerificationProgress>(item =>
            {
                BackupCheckStatusText = _localization.Format(
                    "BackupCheckProgress",
                    item.Processed,
                    item.Total,
                    item.RelativePath);
            });
            keepAwakeLease = KeepAwake.Acquire("Ralrivo Backup Verification");
            var result = await _backupVerificationService.VerifyAsync(
                new BackupVerificationRequest { Pairs = pairs },
                progress,
                cancellationSource.Token);

            _backupVerificationResult = result;
            NotifyBackupResultProperties();
            IsBackupCheckResultOpen = true;
            BackupCheckStatusText = _backupVerificationResult.IsMatch
                ? _localization.Get("BackupCheckCompleteMatch")
                : _localization.Format(
                    "BackupCheckCompleteDifferences",
                    _backupVerificationResult.Differences.Count);
            StatusText = BackupCheckStatusText;
        }
        catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
        {
            // As with imports, only a cancellation of this check's own token counts as a stop.
            BackupCheckStatusText = _localization.Get("BackupCheckStopped");
            StatusText = BackupCheckStatusText;
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format("ErrorCheckBackup", exception.Message);
            BackupCheckStatusText = _localization.Get("BackupCheckFailed");
            StatusText = BackupCheckStatusText;
        }
        finally
        {
            keepAwakeLease?.Dispose();
            // Cleared only if the field still holds this check's source.
            if (ReferenceEquals(_backupCheckCancellationSource, cancellationSource))
            {
                _backupCheckCancellationSource = null;
            }

            cancellationSource.Dispose();
            IsStoppingBackupCheck = false;
            IsCheckingBackup = false;
            IsBusy = false;
        }
    }

    private bool CanCheckBackup()
    {
        // Requires configured workspaces and at least one backup path, with no workflow running.
        return !_sessionEnded && !IsBusy && SettingsAreConfigured && HasAnyBackupConfigured;
    }

    private bool CanStopBackupCheck()
    {
        return IsCheckingBackup && !IsStoppingBackupCheck;
    }

    private void StopBackupCheck()
    {
        if (!CanStopBackupCheck() || _backupCheckCancellationSource is null)
        {
            return;
        }

        IsStoppingBackupCheck = true;
        BackupCheckStatusText = _localization.Get("BackupCheckStopping");
        StatusText = BackupCheckStatusText;
        _backupCheckCancellationSource.Cancel();
    }

    /// <summary>
    /// Needs at least one selected source and complete workspace settings; backups are optional.
    /// </summary>
    private bool CanSmartImport() => !_sessionEnded && !IsBusy && SelectedDevices.Count > 0 && SettingsAreConfigured;

    /// <summary>
    /// Keeps SelectedDevice in step with the selection. The last item of an addition becomes
    /// current; if the current device was removed or the list was reset, the last remaining entry,
    /// or null, takes its place.
    /// </summary>
    private void OnSelectedDevicesChanged(object? _, NotifyCollectionChangedEventArgs eventArgs)
    {
        if (eventArgs.NewItems is not null)
        {
            var added = eventArgs.NewItems.OfType<StorageDeviceItemViewModel>().LastOrDefault();
            if (added is not null) SelectedDevice = added;
        }
        if (SelectedDevice is not null && !SelectedDevices.Contains(SelectedDevice))
            SelectedDevice = SelectedDevices.LastOrDefault();
        _smartImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Files and folders may be dropped while nothing is running; the drop itself takes only
    /// folders.
    /// </summary>
    public void HandleDragOver(DragEventArgs eventArgs)
    {
        // Shows a copy effect only when the data carries files and no workflow runs, and the event
        // is marked handled so it goes no further.
        eventArgs.DragEffects = !IsBusy && !_sessionEnded && eventArgs.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Each dropped folder becomes an import source listed beside the cards and added to the
    /// selection; a folder already listed is only selected. Dropped files are ignored.
    /// </summary>
    public void HandleFileDrop(DragEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        if (IsBusy || _sessionEnded)
        {
            return;
        }

        // TryGetFiles may return null, which counts as no items. Only folders with a local path
        // that exists are kept; each path is made absolute and loses its trailing separator so it
        // compares equal to device roots.
        var folders = (eventArgs.DataTransfer.TryGetFiles() ?? [])
            .OfType<IStorageFolder>()
            .Select(folder => folder.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            .Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path!)));
        foreach (var folder in folders)
        {
            var item = Devices.FirstOrDefault(device => PathsEqual(device.RootPath, folder));
            if (item is null)
            {
                item = new StorageDeviceItemViewModel(
                    new StorageDeviceInfo
                    {
                        RootPath = folder,
                        VolumeLabel = Path.GetFileName(folder),
                        IsReady = true
                    },
                    _localization,
                    OpenFolder);
                // Remembered so that later rescans keep it listed.
                _droppedSources.Add(item);
                Devices.Add(item);
            }

            if (!SelectedDevices.Contains(item))
            {
                SelectedDevices.Add(item);
            }
        }

        // Dropped folders change the device count and the empty state.
        NotifyDeviceCollectionProperties();
    }

    /// <summary>
    /// Account actions are blocked while any workflow or another account action runs.
    /// </summary>
    private bool CanUseAccountActions() => !_sessionEnded && !IsBusy && !IsAccountActionBusy;

    /// <summary>
    /// Checks the installation again first, then launches the installer when the executable is
    /// missing or the app when it is present. The error message names whichever step was attempted.
    /// </summary>
    private async Task OpenHootHootAsync()
    {
        IsAccountActionBusy = true;
        HasError = false;
        ErrorText = string.Empty;
        var isInstalling = false;

        try
        {
            await RefreshVideoBotInstallationAsync();
            isInstalling = !IsVideoBotInstalled;

            if (isInstalling)
            {
                await _hootHootLauncher.LaunchInstallerAsync();
            }
            else
            {
                await _hootHootLauncher.LaunchAsync();
            }
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format(
                isInstalling ? "ErrorInstallVideoBot" : "ErrorOpenVideoBot",
                exception.Message);
        }
        finally
        {
            IsAccountActionBusy = false;
        }
    }



    /// <summary>
    /// Looks up the installed executable on a worker thread; any exception counts as not installed.
    /// </summary>
    public async Task RefreshVideoBotInstallationAsync()
    {
        try
        {
            IsVideoBotInstalled = await Task.Run(() => _hootHootLauncher.GetInstalledExecutablePath() is not null);
        }
        catch
        {
            IsVideoBotInstalled = false;
        }
    }

    /// <summary>
    /// Ends the session. _sessionEnded is set before anything is cancelled, so awaiting workflows
    /// see it when they resume. Language updates stop, running work is cancelled, and pending
    /// dialogs are completed with false and Cancel so their awaits return.
    /// </summary>
    public void CancelActiveOperations()
    {
        _sessionEnded = true;
        _localization.LanguageChanged -= OnLanguageChanged;
        _importCancellationSource?.Cancel();
        _backupCheckCancellationSource?.Cancel();
        _largeStorageConfirmation?.TrySetResult(false);
        _networkWorkspaceAction?.TrySetResult(NetworkWorkspaceDialogAction.Cancel);
    }

    /// <summary>
    /// The signed-out callback runs in the finally block, so it is called even when sign-out
    /// throws.
    /// </summary>
    private async Task SignOutAsync()
    {
        IsAccountActionBusy = true;
        HasError = false;
        ErrorText = string.Empty;

        try
        {
            await _authentication.SignOutAsync();
        }
        catch (Exception exception)
        {
            HasError = true;
            ErrorText = _localization.Format("AuthSignOutError", exception.Message);
        }
        finally
        {
            IsAccountActionBusy = false;
            _signedOut();
        }
    }

    /// <summary>
    /// Raises every localized computed property again and asks the child view models to relocalize.
    /// Stored texts are rebuilt from state, for example the backup status from the last result and
    /// the scan time from _lastScanAt. While a workflow runs, it stops before the status and
    /// progress lines, so the live progress texts remain.
    /// </summary>
    private void OnLanguageChanged(object? _, EventArgs eventArgs)
    {
        FolderNaming.RefreshLocalization();
        Lightroom.RefreshLocalization();
        OnPropertyChanged(nameof(AccountDisplayName));
        OnPropertyChanged(nameof(VideoBotActionText));
        OnPropertyChanged(nameof(PhotoWorkspaceDisplay));
        OnPropertyChanged(nameof(VideoWorkspaceDisplay));
        OnPropertyChanged(nameof(PhotoBackupDisplay));
        OnPropertyChanged(nameof(VideoBackupDisplay));
        OnPropertyChanged(nameof(PhotoWorkspaceFreeSpaceText));
        OnPropertyChanged(nameof(VideoWorkspaceFreeSpaceText));
        OnPropertyChanged(nameof(PhotoBackupFreeSpaceText));
        OnPropertyChanged(nameof(VideoBackupFreeSpaceText));
        OnPropertyChanged(nameof(CardCountText));
        OnPropertyChanged(nameof(ResultCountText));
        OnPropertyChanged(nameof(SourceMediaSummaryText));
        OnPropertyChanged(nameof(BackupImportSummaryText));
        OnPropertyChanged(nameof(CompanionImportSummaryText));
        NotifyBackupResultProperties();

        foreach (var device in Devices)
        {
            device.RefreshLocalization();
        }

        foreach (var source in SourceMediaSummaries)
        {
            source.RefreshLocalization();
        }

        foreach (var group in ImportFolderGroups)
        {
            group.RefreshLocalization();
        }

        foreach (var task in PostImportTasks)
        {
            task.RefreshLocalization();
        }
        OnPropertyChanged(nameof(PostImportQueueSummary));

        // The settings status always goes back to the default hint; a saved or error message is
        // not kept.
        SettingsStatusText = _localization.Get("SettingsChooseDifferent");
        BackupCheckStatusText = HasAnyBackupConfigured
            ? _backupVerificationResult is null
                ? _localization.Get("BackupCheckReady")
                : _backupVerificationResult.IsMatch
                    ? _localization.Get("BackupCheckCompleteMatch")
                    : _localization.Format(
                        "BackupCheckCompleteDifferences",
                        _backupVerificationResult.Differences.Count)
            : string.Empty;
        LastUpdatedText = _lastScanAt is null
            ? _localization.Get("LastScanNever")
            : _localization.Format("LastScanFormat", _lastScanAt.Value.ToString("yyyy-MM-dd HH:mm:ss"));

        if (IsBusy)
        {
            return;
        }

        StatusText = SettingsAreConfigured
            ? _localization.Get("StatusWorkspacesReady")
            : _localization.Get("StatusConfigureWorkspaces");
        // After an import it shows the completed count in the new language; otherwise it shows the
        // ready text.
        ImportProgressText = ProcessedCount > 0
            ? _localization.Format("ProgressComplete", ProcessedCount)
            : _localization.Get("ProgressReady");
        BackupOperationStatusText = HasAnyBackupConfigured && ProcessedCount > 0
            ? BackupImportSummaryText
            : string.Empty;
    }

    /// <summary>
    /// Called when IsBusy or IsAccountActionBusy changes, because most predicates read them.
    /// Commands created without a predicate are not listed.
    /// </summary>
    private void NotifyCommandStates()
    {
        _retryPreviewsCommand.NotifyCanExecuteChanged();
        _findCardsCommand.NotifyCanExecuteChanged();
        _smartImportCommand.NotifyCanExecuteChanged();
        _saveSettingsCommand.NotifyCanExecuteChanged();
        _browsePhotoWorkspaceCommand.NotifyCanExecuteChanged();
        _browseVideoWorkspaceCommand.NotifyCanExecuteChanged();
        _browsePhotoBackupCommand.NotifyCanExecuteChanged();
        _browseVideoBackupCommand.NotifyCanExecuteChanged();
        _checkBackupCommand.NotifyCanExecuteChanged();
        _stopBackupCheckCommand.NotifyCanExecuteChanged();
        _openPhotoWorkspaceCommand.NotifyCanExecuteChanged();
        _openVideoWorkspaceCommand.NotifyCanExecuteChanged();
        _openPhotoBackupCommand.NotifyCanExecuteChanged();
        _openVideoBackupCommand.NotifyCanExecuteChanged();
        _openSettingsCommand.NotifyCanExecuteChanged();
        _closeSettingsCommand.NotifyCanExecuteChanged();
        _dismissErrorCommand.NotifyCanExecuteChanged();
        _stopImportCommand.NotifyCanExecuteChanged();
        _dismissBackupCheckResultCommand.NotifyCanExecuteChanged();
        _openHootHootCommand.NotifyCanExecuteChanged();
        _signOutCommand.NotifyCanExecuteChanged();
    }

    private void NotifyDeviceCollectionProperties()
    {
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasNoDevices));
        OnPropertyChanged(nameof(CardCountText));
    }

    /// <summary>
    /// Sets all counters to zero and clears the source rows before an import, so a new run never
    /// shows numbers from the previous one.
    /// </summary>
    private void ResetSummary()
    {
        SourceMediaSummaries.Clear();
        _sourceScanComplete = false;
        OnPropertyChanged(nameof(HasSourceMediaSummaries));
        OnPropertyChanged(nameof(SourceMediaSummaryText));
        CopiedCount = 0;
        ExistingCount = 0;
        FailedCount = 0;
        FoundMediaCount = 0;
        SourcePhotoCount = 0;
        SourceVideoCount = 0;
        SourceAudioCount = 0;
        ProcessedCount = 0;
        CopiedBytes = 0;
        BackupCopiedCount = 0;
        BackupExistingCount = 0;
        BackupFailedCount = 0;
        BackupCopiedBytes = 0;
        CompanionCopiedCount = 0;
        CompanionExistingCount = 0;
        CompanionFailedCount = 0;
        CompanionCopiedBytes = 0;
        BackupOperationStatusText = string.Empty;
        ImportProgress = 0;
        OnPropertyChanged(nameof(HasImportResults));
        OnPropertyChanged(nameof(ResultCountText));
    }

    /// <summary>
    /// Names the destination that lacks space, comparing the backups first and then the workspaces.
    /// If no configured path matches, the exception's kind picks a grouped name, and any kind other
    /// than photo, video or audio names all destinations.
    /// </summary>
    private string GetDestinationName(InsufficientWorkspaceSpaceException exception)
    {
        if (HasPhotoBackup && PathsEqual(exception.WorkspacePath, PhotoBackupPath))
        {
            return _localization.Get("PhotoBackupTitle");
        }

        if (HasVideoBackup && PathsEqual(exception.WorkspacePath, VideoBackupPath))
        {
            return _localization.Get("VideoBackupTitle");
        }

        if (PathsEqual(exception.WorkspacePath, PhotoWorkspacePath))
        {
            return _localization.Get("PhotoWorkspaceTitle");
        }

        if (PathsEqual(exception.WorkspacePath, VideoWorkspacePath))
        {
            return _localization.Get("VideoWorkspaceTitle");
        }

        return exception.WorkspaceKind switch
        {
            MediaFileKind.Photo => _localization.Get("PhotoDestinations"),
            MediaFileKind.Video or MediaFileKind.Audio => _localization.Get("VideoDestinations"),
            _ => _localization.Get("AllImportDestinations")
        };
    }

    /// <summary>
    /// Rejects any pair of destinations where one is the same as the other or nested inside it,
    /// checked in both directions. Blank backups are left out, so with both backups empty only one
    /// pair is compared, and with all four paths set six pairs are checked.
    /// </summary>
    private void ValidateDestinationPaths(
        string photoWorkspace,
        string videoWorkspace,
        string photoBackup,
        string videoBackup)
    {
        var normalizedPaths = new[]
            {
                photoWorkspace,
                videoWorkspace,
                photoBackup,
                videoBackup
            }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .ToArray();

        for (var index = 0; index < normalizedPaths.Length; index++)
        {
            for (var otherIndex = index + 1; otherIndex < normalizedPaths.Length; otherIndex++)
            {
                if (IsSameOrChildPath(normalizedPaths[index], normalizedPaths[otherIndex]) ||
                    IsSameOrChildPath(normalizedPaths[otherIndex], normalizedPaths[index]))
                {
                    throw new InvalidOperationException(
                        _localization.Get("ValidationDestinationOverlap"));
                }
            }
        }
    }

    /// <summary>
    /// The parent gets a trailing separator before the prefix test, so a sibling with a longer name
    /// does not count as a child. For example, /data/photos2 does not start with /data/photos/,
    /// while /data/photos/raw does.
    /// </summary>
    private static bool IsSameOrChildPath(string candidate, string parent)
    {
        if (PathsEqual(candidate, parent))
        {
            return true;
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var parentWithSeparator = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent))
            + Path.DirectorySeparatorChar;

        return Path.GetFullPath(candidate).StartsWith(parentWithSeparator, comparison);
    }

    private void NotifyBackupResultProperties()
    {
        OnPropertyChanged(nameof(BackupCheckTitle));
        OnPropertyChanged(nameof(BackupCheckSummary));
        OnPropertyChanged(nameof(BackupCheckDetails));
        OnPropertyChanged(nameof(HasBackupCheckDetails));
        OnPropertyChanged(nameof(BackupCheckBorderBrush));
        OnPropertyChanged(nameof(BackupCheckResultIcon));
    }

    /// <summary>
    /// Lists at most 200 differences, followed by one line for the rest; for example, 250
    /// differences give 200 lines plus a line for 50 more.
    /// </summary>
    private string BuildBackupCheckDetails()
    {
        if (_backupVerificationResult is null)
        {
            return string.Empty;
        }

        var lines = _backupVerificationResult.Differences
            .Take(200)
            .Select(FormatBackupDifference)
            .ToList();

        var remainingCount = _backupVerificationResult.Differences.Count - lines.Count;
        if (remainingCount > 0)
        {
            lines.Add(_localization.Format("BackupMoreDifferences", remainingCount));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Unknown media kinds are shown as video, and unknown difference kinds are shown as read
    /// errors.
    /// </summary>
    private string FormatBackupDifference(BackupFileDifference difference)
    {
        var kind = _localization.Get(difference.Kind switch
        {
            MediaFileKind.Photo => "KindPhoto",
            MediaFileKind.Audio => "KindAudio",
            _ => "KindVideo"
        });

        var type = _localization.Get(difference.DifferenceKind switch
        {
            BackupDifferenceKind.MissingFromBackup => "BackupDifferenceMissing",
            BackupDifferenceKind.ExtraInBackup => "BackupDifferenceExtra",
            BackupDifferenceKind.SizeMismatch => "BackupDifferenceSize",
            BackupDifferenceKind.ContentMismatch => "BackupDifferenceContent",
            _ => "BackupDifferenceReadError"
        });

        return _localization.Format(
            "BackupDifferenceLine",
            kind,
            type,
            difference.RelativePath);
    }

    /// <summary>
    /// The name key puts the workspace's localized title into the "required" message.
    /// </summary>
    private string NormalizeWorkspacePath(string path, string nameKey)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException(
                _localization.Format("ValidationWorkspaceRequired", _localization.Get(nameKey)));
        }

        return Path.GetFullPath(path.Trim());
    }

    /// <summary>
    /// A blank optional path becomes an empty string, which callers treat as not configured.
    /// </summary>
    private static string NormalizeOptionalPath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : Path.GetFullPath(path.Trim());
    }

    /// <summary>
    /// Normalizes loaded settings. Previews need the catalog, and export needs the bundled
    /// component plus the catalog and previews. Proxy values that are not defined in their enum
    /// fall back to fixed defaults.
    /// </summary>
    private static AppSettings NormalizeWorkflowSettings(AppSettings settings) => settings with
    {
        BuildLightroomPreviews = settings.CreateLightroomCatalog && settings.BuildLightroomPreviews,
        ExportLightroomJpg = LightroomExportService.IsBundled
            && settings.CreateLightroomCatalog
            && settings.BuildLightroomPreviews
            && settings.ExportLightroomJpg,
        ProxyCodec = Enum.IsDefined(settings.ProxyCodec)
            ? settings.ProxyCodec
            : HootHootProxyCodec.ProResProxy,
        ProxyResolution = Enum.IsDefined(settings.ProxyResolution)
            ? settings.ProxyResolution
            : HootHootProxyResolution.Half,
        ProxyStorageLocation = Enum.IsDefined(settings.ProxyStorageLocation)
            ? settings.ProxyStorageLocation
            : HootHootProxyStorageLocation.PremierePro
    };

    /// <summary>
    /// Compares the absolute forms without trailing separators, ignoring case on Windows. A blank
    /// path on either side is never equal, not even to another blank.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            comparison);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints up to two
    /// decimals with the current culture. For example, 1536 gives 1.5 KB and 5,368,709,120 gives 5
    /// GB; negative input prints as 0 B, and values beyond TB stay in TB.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// A null value means the inspection failed and gives the "unavailable" text.
    /// </summary>
    private string FormatWorkspaceFreeSpace(long? availableBytes)
    {
        return availableBytes is { } bytes
            ? _localization.Format("WorkspaceFreeSpace", FormatBytes(bytes))
            : _localization.Get("WorkspaceFreeSpaceUnavailable");
    }

    /// <summary>
    /// Reads free space for all four destinations whenever any path changes and after an import
    /// ends. A null inspection result becomes null here and shows the unavailable text.
    /// </summary>
    private void RefreshWorkspaceStorageInfo()
    {
        PhotoWorkspaceAvailableBytes = WorkspaceStorageInspector.TryInspect(PhotoWorkspacePath)?.AvailableBytes;
        VideoWorkspaceAvailableBytes = WorkspaceStorageInspector.TryInspect(VideoWorkspacePath)?.AvailableBytes;
        PhotoBackupAvailableBytes = WorkspaceStorageInspector.TryInspect(PhotoBackupPath)?.AvailableBytes;
        VideoBackupAvailableBytes = WorkspaceStorageInspector.TryInspect(VideoBackupPath)?.AvailableBytes;
    }

    /// <summary>
    /// Null means there is no estimate yet, and zero or negative shows "less than a second". One
    /// hour or more uses the hours format, so 65 minutes uses TimeRemainingHours and 45 minutes
    /// uses TimeRemainingMinutes.
    /// </summary>
    private string FormatEstimatedTime(TimeSpan? remaining)
    {
        if (remaining is null)
        {
            return _localization.Get("TimeEstimating");
        }

        if (remaining <= TimeSpan.Zero)
        {
            return _localization.Get("TimeLessSecond");
        }

        return remaining.Value.TotalHours >= 1
            ? _localization.Format("TimeRemainingHours", remaining.Value)
            : _localization.Format("TimeRemainingMinutes", remaining.Value);
    }
}
