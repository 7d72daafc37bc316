namespace Ralrivo.Authentication;

/// <summary>
/// Describes the authentication action that the user was attempting.
/// </summary>
public enum EntraAuthenticationIntent
{
    /// <summary>
    /// Sign into an existing Ralrivo account.
    /// </summary>
    SignIn,

    /// <summary>
    /// Start the sign-up experience.
    /// </summary>
    SignUp,
}

/// <summary>
/// Describes the terminal status of an authentication attempt.
/// </summary>
public enum AuthenticationAttemptStatus
{
    /// <summary>
    /// Authentication completed and produced a usable account/session.
    /// </summary>
    Succeeded,

    /// <summary>
    /// The user dismissed the authentication UI or did not complete the prompt.
    /// </summary>
    UserCancelled,

    /// <summary>
    /// The caller cancelled the operation through a cancellation token or lifecycle event.
    /// </summary>
    CallerCancelled,
}
