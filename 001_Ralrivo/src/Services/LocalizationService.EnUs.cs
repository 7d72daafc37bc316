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

    };
}
