using System;

namespace Ralrivo.Authentication;

/// <summary>
/// Represents a signed-in account together with its user, root folder, session and device identifiers.
/// </summary>
public sealed record AuthenticatedAccount(
    string AccountId,
    string Username,
    string TenantId,
    DateTimeOffset ExpiresOn,
    Guid UserId,
    string RootFolderId,
    Guid SessionId,
    Guid DeviceId);
