namespace Ralrivo.Authentication;

/// <summary>
/// Carries the Ralrivo service's code for a session that ended, e.g. SESSION_REPLACED.
/// </summary>
public sealed class SessionInvalidatedEventArgs(string code) : EventArgs
{
    public string Code { get; } = code;
}
