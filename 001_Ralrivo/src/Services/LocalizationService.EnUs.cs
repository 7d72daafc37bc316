namespace Ralrivo.Services;

public sealed partial class LocalizationService
{
    /// <summary>
    /// The English table: every key the code and the .axaml files name. One line per key;
    /// Format placeholders {0}.. match the arguments their callers pass.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishStrings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // Common
        ["CancelButton"] = "Cancel",

        // Sign-in window
        ["LoginWindowTitle"] = "Ralrivo – Sign in",
        ["LoginHeading"] = "Welcome to Ralrivo",
        ["LoginMessage"] = "Sign in with your Ralrivo account to import cards, check backups and build Lightroom catalogs.",
        ["LoginSignInButton"] = "Sign in",
        ["LoginSignUpButton"] = "Create account",
        ["LoginStatusStarting"] = "Checking for a saved sign-in…",
        ["LoginStatusSigningIn"] = "Waiting for sign-in…",
        ["LoginStatusSigningUp"] = "Waiting for account creation…",
        ["LoginStatusSignedIn"] = "Signed in.",
        ["LoginCancelled"] = "Sign-in was cancelled.",
        ["LoginFailed"] = "Sign-in failed: {0}",
        ["AuthSessionFailureDetails"] = "{0} (HTTP {1}, {2})",
        ["AuthSessionReplaced"] = "You were signed out because this account signed in on another device.",
        ["AuthSessionExpired"] = "Your session has expired. Please sign in again.",
        ["AuthLegacyLinkRequired"] = "This e-mail already belongs to an older Ralrivo account. Sign in with that account to link it.",
        ["AuthAccountDisabled"] = "This account has been disabled. Please contact Ralrivo support.",
        ["AuthRegistrationPending"] = "Your account is still being set up. Please try again in a moment.",
        ["AuthVersionMismatch"] = "This version of Ralrivo can no longer sign in. Please update Ralrivo.",
        ["AuthDeviceLimit"] = "This account is signed in on too many devices. Sign out on another device and try again.",
        ["AuthRegistrationFailed"] = "The Ralrivo service could not sign you in.",
        ["AuthSignOutError"] = "Signing out did not finish at the service: {0}",

        // Main window
        ["AccountSignedInAs"] = "Signed in as",
        ["SettingsButton"] = "Settings",
        ["SignOutButton"] = "Sign out",
        ["MemoryCardsTitle"] = "Memory cards",
        ["FindCardsButton"] = "Find cards",
        ["NoCardsTitle"] = "No memory cards found",
        ["NoCardsHint"] = "Insert a card or drop a folder on this window, then choose Find cards.",
        ["SmartImportButton"] = "Smart Import",
        ["StopImportButton"] = "Stop",
        ["DestinationsTitle"] = "Destinations",
        ["WorkflowTitle"] = "After import",
        ["CreateProxyOption"] = "Create HootHoot proxies for videos",
        ["CreateSmartEditOption"] = "Send videos to HootHoot Smart Edit",
        ["CreateLightroomCatalogOption"] = "Create a Lightroom Classic catalog",
        ["BuildLightroomPreviewsOption"] = "Build Lightroom previews",
        ["ExportLightroomJpgOption"] = "Export JPGs from Lightroom",
        ["BackupCheckSectionTitle"] = "Backup check",
        ["BackupCheckDescription"] = "Compares the workspaces with their backups file by file.",
        ["CheckBackupButton"] = "Check backup",
        ["StopBackupCheckButton"] = "Stop check",
        ["SourcePhotosLabel"] = " photos",
        ["SourceVideosLabel"] = " videos",
        ["SourceAudioLabel"] = " audio",
        ["CopiedCountLabel"] = "Copied",
        ["ExistingCountLabel"] = "Already there",
        ["FailedCountLabel"] = "Failed",
        ["CopiedBytesLabel"] = "Copied size",
        ["PostImportQueueTitle"] = "After-import queue",
        ["RetryQueueButton"] = "Retry",
        ["SubmittedVideoTasksNote"] = "Videos handed to HootHoot keep processing there.",
        ["ImportResultsTitle"] = "Imported files",
        ["DismissButton"] = "Dismiss",
        ["LargeStorageTitle"] = "Large storage selected",
        ["LargeStorageMessage"] = "These sources are larger than 512 GB and may not be memory cards. Import from them anyway?",
        ["LargeStorageContinue"] = "Import anyway",
        ["NetworkWorkspaceTitle"] = "Network folder unavailable",
        ["NetworkWorkspaceRetry"] = "Retry",
        ["NetworkWorkspaceOpen"] = "Open location",
        ["NetworkWorkspaceChoose"] = "Choose another folder",
        ["SettingsTitle"] = "Settings",
        ["SettingsDescription"] = "Where imports go, where they are backed up, and how new folders are named.",
        ["WorkspacesTitle"] = "Workspaces and backups",
        ["WorkspacePathPlaceholder"] = "Choose a folder",
        ["BackupPathPlaceholder"] = "Optional: no backup",
        ["BrowseButton"] = "Browse…",
        ["LanguageLabel"] = "Language",
        ["LightroomSettingsTitle"] = "Lightroom Classic",
        ["LightroomPresetLabel"] = "Develop preset",
        ["LightroomPresetPlaceholder"] = "Optional: path to a .lrtemplate or .xmp preset",
        ["LightroomRefreshAccessButton"] = "Check again",
        ["LightroomSubscribeButton"] = "Subscribe",
        ["LightroomManageButton"] = "Manage plan",
        ["SaveSettingsButton"] = "Save",
        ["CloseSettingsButton"] = "Close",

    };
}
