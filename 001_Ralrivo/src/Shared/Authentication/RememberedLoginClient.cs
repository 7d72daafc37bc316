/*
 * Stores a refresh grant in platform-protected storage and exchanges it at the
 * auth/sessions/refresh endpoint for a new session. SaveSessionAsync pulls the grant fields from
 * any session object. RefreshHttpAsync first persists a pending token, then posts, retries on 503,
 * and rotates to the pending token only once the reply echoes it. Each stored-state read and write
 * is made while holding an exclusive lock file, which serializes processes sharing the directory.
 */
using Microsoft.Identity.Client.Extensions.Msal;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
namespace Ralrivo.Shared.Authentication;
// Ralrivo.Storage (the storage library) would otherwise hide MSAL's Storage class here.
using Storage = Microsoft.Identity.Client.Extensions.Msal.Storage;
public sealed class RememberedLoginClient
{
    /// <summary>
    /// Web defaults give camelCase names, which match the property names read from session objects
    /// and replies below.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;private readonly Uri _endpoint;private readonly string _product;
    private readonly Func<CancellationToken,Task<string>> _installation;private readonly Storage _storage;
    /// <summary>
    /// Set on save or on an accepted read; afterwards, stored state for any other user is refused.
    /// </summary>
    private readonly string _lockPath;private Guid? _expectedUser;
    /// <summary>
    /// Endpoint binds the state to the API base it was saved under. PendingToken is the next
    /// refresh token, offered to the server before its reply arrives.
    /// </summary>
    private sealed record LoginState(Guid GrantId,string Token,DateTimeOffset ExpiresAt,Guid UserId,string Endpoint,string? PendingToken,bool SignedOut);
    public RememberedLoginClient(HttpClient http,Uri api,string product,Func<CancellationToken,Task<string>> installation,string? storageDirectory=null)
    {
        // Accepts https, or plain http only to a loopback host.
        if(api.Scheme!=Uri.UriSchemeHttps&&(!api.IsLoopback||api.Scheme!=Uri.UriSchemeHttp))throw new ArgumentException("HTTPS is required.",nameof(api));
        _http=http;_endpoint=new(new(api.AbsoluteUri.TrimEnd('/')+"/"),"auth/sessions/refresh");_product=product;_installation=installation;
        var directory=storageDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"RalriVo","Authentication");
        Directory.CreateDirectory(directory);
        _lockPath=Path.Combine(directory,"remembered-login.lock");
        var properties=new StorageCreationPropertiesBuilder("remembered-login.bin3",directory);
        // On macOS the data goes to the keychain under this service and account; platforms other
        // than Windows and macOS are refused.
        if(OperatingSystem.IsMacOS())properties.WithMacKeyChain("com.ralrivo.shared.login","remembered-desktop");
        else if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Protected desktop login requires Windows or macOS.");
        _storage=Storage.Create(properties.Build());
    }
    public async Task SaveSessionAsync<T>(T session,CancellationToken ct)
    { var json=JsonSerializer.SerializeToElement(session,Json);
        // A session without a string refreshToken is not saved, and the stored state stays as it
        // was. Missing grant, expiry or user fields throw.
        if(!json.TryGetProperty("refreshToken",out var token)||token.ValueKind!=JsonValueKind.String)return;
        var state=new LoginState(json.GetProperty("refreshGrantId").GetGuid(),token.GetString()!,json.GetProperty("refreshTokenExpiresAtUtc").GetDateTimeOffset(),json.GetProperty("userId").GetGuid(),_endpoint.AbsoluteUri,null,false);
        // Disposing the guard closes the lock file and releases other waiters.
        using var guard = await LockAsync(ct).ConfigureAwait(false);
        Write(state);_expectedUser=state.UserId;
    }
    public async Task<T?> RestoreAsync<T>(CancellationToken ct) where T:class
    { using var response=await RefreshHttpAsync(ct).ConfigureAwait(false);
        // 204 means nothing is stored, so the caller gets null rather than an error.
        if(response.StatusCode==HttpStatusCode.NoContent)return null;
        if(!response.IsSuccessStatusCode)throw new RememberedLoginException(response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(Json,ct).ConfigureAwait(false);
    }
    public async Task<HttpResponseMessage> RefreshHttpAsync(CancellationToken ct)
    { using var guard = await LockAsync(ct).ConfigureAwait(false);var bytes=_storage.ReadData();
        if(bytes is null||bytes.Length==0)return new(HttpStatusCode.NoContent);
        var state=JsonSerializer.Deserialize<LoginState>(bytes,Json)??throw new InvalidDataException("Unable to read the protected login state.");
        // Stale, signed-out, foreign-endpoint or other-user state yields a synthetic 401 with
        // REFRESH_TOKEN_INVALID. AuthenticationMessages maps that code to AuthSessionExpired.
        if(state.SignedOut||state.ExpiresAt<=DateTimeOffset.UtcNow||state.Endpoint!=_endpoint.AbsoluteUri||(_expectedUser is Guid expected&&expected!=state.UserId))
            return ReauthenticationRequired();
        _expectedUser=state.UserId;
        // The pending token is saved before posting, so a lost reply leads to a retry with the
        // same token rather than a new one. 32 random bytes give 64 hex characters.
        state=state with{PendingToken=state.PendingToken??Convert.ToHexString(RandomNumberGenerator.GetBytes(32))};Write(state);
        var (grant,refresh,pending)=(state.GrantId,state.Token,state.PendingToken!);
        var installation=await _installation(ct).ConfigureAwait(false);
        var body=new{refreshGrantId=grant,refreshToken=refresh,pendingRefreshToken=pending,installationId=installation,product=_product};
        // A 503 is retried up to 12 times, for at most 13 posts. The wait is Retry-After or 5 s,
        // clamped to 1–10 s; Retry-After 30 s waits 10 s.
        for(var attempt=0;;attempt++)
        { var response=await _http.PostAsJsonAsync(_endpoint,body,Json,ct).ConfigureAwait(false);
            if(response.StatusCode==HttpStatusCode.ServiceUnavailable&&attempt<12)
            { var wait=response.Headers.RetryAfter?.Delta??TimeSpan.FromSeconds(5); response.Dispose();
              await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(wait.TotalSeconds,1,10)),ct).ConfigureAwait(false);continue;
            }
            if(response.IsSuccessStatusCode)
            { try{
                using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var value=document.RootElement;
                // The reply must keep the same user, grant and expiry, and return the pending
                // token as the refresh token. It must also have a live lease, a positive heartbeat
                // and non-empty ids and tokens.
                if(value.GetProperty("userId").GetGuid()!=state.UserId||value.GetProperty("refreshGrantId").GetGuid()!=state.GrantId||value.GetProperty("refreshToken").GetString()!=state.PendingToken||value.GetProperty("refreshTokenExpiresAtUtc").GetDateTimeOffset()!=state.ExpiresAt||value.GetProperty("leaseExpiresAtUtc").GetDateTimeOffset()<=DateTimeOffset.UtcNow||value.GetProperty("heartbeatAfterSeconds").GetInt32()<=0||!Guid.TryParse(value.GetProperty("sessionId").GetString(),out var ses)||ses==Guid.Empty||!Guid.TryParse(value.GetProperty("deviceId").GetString(),out var dev)||dev==Guid.Empty||string.IsNullOrWhiteSpace(value.GetProperty("accessToken").GetString())||string.IsNullOrWhiteSpace(value.GetProperty("rootFolderId").GetString()))
                { response.Dispose(); throw new InvalidDataException("The remembered session response was invalid."); }
              // A reply that fails to parse, or lacks a field, releases the response as well.
              }catch{response.Dispose();throw;}
                // The stored token rotates only after validation. Any other non-success status
                // keeps the pending token for reuse.
                Write(state with{Token=state.PendingToken!,PendingToken=null});
            }
            else if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                Write(state with{Token="",PendingToken=null,SignedOut=true});
            // The caller owns and must dispose the response; RestoreAsync does so with using.
            return response;
        }
    }
    public async Task ClearAsync(CancellationToken ct)
    { using var guard = await LockAsync(ct).ConfigureAwait(false);Write(new(Guid.Empty,"",DateTimeOffset.MinValue,Guid.Empty,_endpoint.AbsoluteUri,null,true)); }
    private static HttpResponseMessage ReauthenticationRequired()
        =>new(HttpStatusCode.Unauthorized){Content=JsonContent.Create(new{code="REFRESH_TOKEN_INVALID"})};
    private void Write(LoginState state)=>_storage.WriteData(JsonSerializer.SerializeToUtf8Bytes(state,Json));
    /// <summary>
    /// Opening with FileShare.None acts as the lock; it is retried every 100 ms until it succeeds
    /// or is cancelled.
    /// </summary>
    private async Task<FileStream> LockAsync(CancellationToken ct)
    { while(true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(_lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            }
            catch(IOException)
            {
                await Task.Delay(100,ct).ConfigureAwait(false);
            }
        }
    }
}
/// <summary>
/// Thrown by RestoreAsync for non-success replies, carrying their status.
/// </summary>
public sealed class RememberedLoginException(HttpStatusCode status):Exception
{public HttpStatusCode StatusCode{get;}=status;}
