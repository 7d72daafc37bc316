/*
 * Turns a failed session exchange into localized text. ForSessionFailure builds a details message
 * from three parts: the message for the error code, the numeric HTTP status, and a shown code.
 * ForSessionCode maps known codes case-insensitively to resource keys and falls back to a generic
 * failure key.
 */
using Ralrivo.Storage.Authentication;using Ralrivo.Services;
namespace Ralrivo.Authentication;
internal static class AuthenticationMessages
{
    public static string ForSessionFailure(ILocalizationService localization,EntraSessionExchangeException exception)
    {
        var code=exception.ProblemDetails.Code;
        // Only codes of 1–64 characters drawn from A–Z, 0–9 and underscore are shown as-is. For
        // example, "session_busy" is shown as "UNKNOWN", yet ForSessionCode still maps it by
        // upper-casing.
        var safeCode=code is { Length: >0 and <=64 }&&code.All(static character=>character is >='A'and <='Z'||character=='_'||character is >='0'and <='9')
            ?code:"UNKNOWN";
        return localization.Format("AuthSessionFailureDetails",
            ForSessionCode(localization,code),
            (int)exception.ResponseStatusCode,safeCode);
    }
    public static string ForSessionCode(ILocalizationService localization,string code)
    {
        // A null code gives a null key, which only the discard arm matches, so it yields
        // "AuthRegistrationFailed".
        var key=code?.ToUpperInvariant();
        return localization.Get(key switch
        {
            "SESSION_REPLACED"=>"AuthSessionReplaced",
            "LEGACY_LINK_REQUIRED"or "EMAIL_CONFLICT"=>"AuthLegacyLinkRequired",
            "ACCOUNT_DISABLED"or "USER_DISABLED"=>"AuthAccountDisabled",
            "USER_RESOURCES_PENDING"or "SESSION_BUSY"=>"AuthRegistrationPending",
            "REQUEST_IDENTITY_NOT_ALLOWED"or "AUTH_UPGRADE_REQUIRED"=>"AuthVersionMismatch",
            "DEVICE_LIMIT_REACHED"or "DEVICE_LIMIT_EXCEEDED"=>"AuthDeviceLimit",
            "SESSION_LEASE_EXPIRED"or "REFRESH_TOKEN_INVALID"or "SESSION_EXPIRED"or "SESSION_REVOKED"or "SESSION_NOT_FOUND"
                or "ENTRA_REAUTHENTICATION_REQUIRED"or "REAUTHENTICATION_REQUIRED"=>"AuthSessionExpired",
            _=>"AuthRegistrationFailed"
        });
    }
}
