/*
 * Records how one sign-in attempt ended, with factory methods that pair each outcome with an
 * account only on success.
 */
namespace Ralrivo.Authentication;

public sealed record AuthenticationAttempt(AuthenticationAttemptStatus Status, AuthenticatedAccount? Account)
{
    /// <summary>
    /// A record built directly with Succeeded status but no account still reports failure, because
    /// both conditions must hold.
    /// </summary>
    public bool IsSuccess => Status == AuthenticationAttemptStatus.Succeeded && Account is not null;

    public static AuthenticationAttempt Succeeded(AuthenticatedAccount account)
        => new(AuthenticationAttemptStatus.Succeeded, account ?? throw new ArgumentNullException(nameof(account)));

    public static AuthenticationAttempt UserCancelled()
        => new(AuthenticationAttemptStatus.UserCancelled, null);

    public static AuthenticationAttempt CallerCancelled()
        => new(AuthenticationAttemptStatus.CallerCancelled, null);
}
