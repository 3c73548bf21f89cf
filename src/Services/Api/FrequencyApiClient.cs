using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Tuner.Services.Api.Generated;

namespace Tuner.Services.Api;

/// <summary>
/// HTTP client for the control plane. Owns the access JWT in memory; persists only the refresh token
/// (via <see cref="ISettingsStore"/>) and re-mints the access token on 401 or ahead of its expiry.
/// </summary>
public sealed class FrequencyApiClient : IDisposable
{
    /// <summary>
    /// Reads match property names regardless of case; writes use camelCase names and omit null
    /// properties.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// A single permit makes every refresh, and every session drop, strictly one at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// The access token lives only in memory and is null after a drop.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// MinValue makes any freshness check treat the absence of a token as expired.
    /// </summary>
    private DateTimeOffset _accessTokenExpiresAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Bumped every time the session set changes (store / drop). A change during a suspended refresh
    /// means the network answer belongs to a session that is no longer current, and must not be stored.
    /// </summary>
    private long _sessionEpoch;

    /// <summary>
    /// When the last refresh FAILED. Only failures arm the gate: a successful refresh resets it.
    /// Set under <see cref="_refreshLock"/>.
    /// </summary>
    private DateTimeOffset _lastRefreshFailure = DateTimeOffset.MinValue;

    /// <summary>
    /// One retry of a failed scheduled refresh; armed on the first failure, disarmed whenever a
    /// fresh JWT is stored.
    /// </summary>
    private bool _refreshRetryArmed;

    /// <summary>The proactive timer for the current access JWT's <c>exp</c>.</summary>
    private readonly Timer _refreshTimer;

    public FrequencyApiClient(ISettingsStore settings)
    {
        _http = new HttpClient(new HttpClientHandler
        {
            // Certificate errors are tolerated only for a loopback development host.
            ServerCertificateCustomValidationCallback =
                (message, _, _, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None || DevTls.IsLoopback(message.RequestUri),
        })
        {
            // A request that exceeds this limit surfaces as a cancellation without the caller's
            // token being cancelled.
            Timeout = TimeSpan.FromSeconds(20),
        };
        _settings = settings;
        // The trailing slash makes relative paths append to the base path. Without it, a base
        // ending in /api would resolve auth/refresh beside api rather than under it.
        _http.BaseAddress = new Uri(settings.Current.ControlPlaneUrl.TrimEnd('/') + "/");
        // The timer starts unarmed and first fires after StoreTokens schedules it. The task is
        // discarded because RefreshFromTimerAsync catches its own exceptions.
        _refreshTimer = new Timer(_ => _ = RefreshFromTimerAsync());
    }

    public Uri? BaseAddress => _http.BaseAddress;
    /// <summary>
    /// This is keyed to the persisted refresh token, so it is true after a launch before any access
    /// token has been minted.
    /// </summary>
    public bool HasSession => !string.IsNullOrEmpty(_settings.Current.RefreshToken);
    public string? AccessToken => _accessToken;
    public UserSummary? CurrentUser { get; private set; }

    // ---- auth --------------------------------------------------------------

    public async Task RequestCodeAsync(string email, CancellationToken ct = default)
    {
        using var res = await _http.PostAsJsonAsync("auth/request-code", new { email }, Json, ct);
        await ThrowIfError(res, ct);
    }

    public async Task<AuthSession> VerifyCodeAsync(
        string email, string code, string? handle = null, string? displayName = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, string?>
        {
            ["email"] = email,
            ["code"] = code,
            ["deviceId"] = _settings.Current.DeviceId,
            ["clientId"] = "tuner-windows",
        };
        // Blank handle and displayName are left out of the body rather than sent as empty strings.
        if (!string.IsNullOrWhiteSpace(handle))
        {
            body["handle"] = handle;
        }
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            body["displayName"] = displayName;
        }

        using var res = await _http.PostAsJsonAsync("auth/verify-code", body, Json, ct);
        await ThrowIfError(res, ct);
        var session = await res.Content.ReadFromJsonAsync<AuthSession>(Json, ct)
            ?? throw new FrequencyApiException(res.StatusCode, "BAD_RESPONSE", "empty verify-code response");
        // The email is saved alongside the new refresh token, so the stored email follows the
        // account that signed in.
        StoreTokens(session.AccessToken, session.RefreshToken, session.User, email);
        return session;
    }

    // ---- passkeys ----

    /// <summary>Starts passkey sign-in for <paramref name="email"/>. Returns the id the verify call
    /// echoes back plus the WebAuthn request options.</summary>
    public async Task<(string UserId, JsonElement Options)> PasskeyLoginOptionsAsync(
        string email, CancellationToken ct = default)
    {
        using var res = await _http.PostAsJsonAsync("auth/webauthn/login-options", new { email }, Json, ct);
        await ThrowIfError(res, ct);
        using var doc = await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        if (!doc.RootElement.TryGetProperty("userId", out var uid)
            || uid.GetString() is not { Length: > 0 } userId
            || !doc.RootElement.TryGetProperty("options", out var opts))
        {
            throw new FrequencyApiException(res.StatusCode, "BAD_RESPONSE", "malformed login-options response");
        }
        return (userId, opts.Clone()); // the document disposes; the element must own its data
    }

    /// <summary>Verifies the authenticator's assertion and returns (and stores) the session.
    /// Assertions carry no email; the caller's email is kept synced like the email-code path.</summary>
    public async Task<AuthSession> PasskeyLoginVerifyAsync(
        string email, string userId, System.Text.Json.Nodes.JsonObject response, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["userId"] = userId,
            ["deviceId"] = _settings.Current.DeviceId,
            ["clientId"] = "tuner-windows",
            ["response"] = response,
        };
        using var res = await _http.PostAsJsonAsync("auth/webauthn/login-verify", body, Json, ct);
        await ThrowIfError(res, ct);
        var session = await res.Content.ReadFromJsonAsync<AuthSession>(Json, ct)
            ?? throw new FrequencyApiException(res.StatusCode, "BAD_RESPONSE", "empty login-verify response");
        StoreTokens(session.AccessToken, session.RefreshToken, session.User, email);
        return session;
    }

    private void StoreTokens(string accessToken, string refreshToken, UserSummary? user = null, string? email = null)
    {
        // The refresh token rotates on every use: whatever was there before is now dead. Persist the
        // new one in the same step as the access token.
        _accessToken = accessToken;
        // When the JWT carries no readable exp, the token is assumed to live 15 minutes from now.
        _accessTokenExpiresAt = TokenExpiry(accessToken) ?? DateTimeOffset.UtcNow.AddMinutes(15);
        // Refresh responses carry no user, so the known user is kept.
        CurrentUser = user ?? CurrentUser;
        var s = _settings.Current;
        s.RefreshToken = refreshToken;
        if (email is not null)
        {
            s.Email = email;
        }
        _settings.Save();
        // The epoch moves only after the new refresh token is saved, so any refresher that sees
        // the change also finds the new credential.
        Interlocked.Increment(ref _sessionEpoch);
        ScheduleProactiveRefresh();
    }

    /// <summary>
    /// Re-arms the proactive refresh two minutes ahead of the current access JWT's expiry (never
    /// sooner than 30 s), keeping the refresh off the request path in a long-running app.
    /// </summary>
    private void ScheduleProactiveRefresh()
    {
        _refreshRetryArmed = false; // a fresh JWT ends whatever failure was being retried
        // If the token expires in 15 minutes, the timer is due in 13. If it expires in 1 minute,
        // the result is -1 minute and is clamped to 30 s.
        var due = _accessTokenExpiresAt - DateTimeOffset.UtcNow - TimeSpan.FromMinutes(2);
        if (due < TimeSpan.FromSeconds(30))
        {
            due = TimeSpan.FromSeconds(30);
        }
        try
        {
            // The timer is one-shot (infinite period); every later firing comes from an explicit
            // Change.
            _refreshTimer.Change(due, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // shutdown raced the timer — nothing more to schedule
        }
    }

    /// <summary>Timer-driven refresh. A successful run re-arms for the new JWT; a failed run retries
    /// once after <see cref="RefreshFailurePolicy.RetryAfter"/>; a refused session idles the timer.</summary>
    private async Task RefreshFromTimerAsync()
    {
        RefreshOutcome outcome;
        try
        {
            outcome = await RefreshAsync();
        }
        catch (Exception ex)
        {
            // A throw must still re-arm below, or the session idles for a full token lifetime.
            HlsAudioPlayer.Log("scheduled token refresh threw: " + ex.Message);
            outcome = RefreshOutcome.KeepAndRetry;
        }
        if (outcome == RefreshOutcome.Refreshed)
        {
            return; // ScheduleProactiveRefresh already re-armed for the new JWT
        }
        if (outcome == RefreshOutcome.SessionGone)
        {
            HlsAudioPlayer.Log("scheduled token refresh: session gone; sign-in required");
            return;
        }
        // Failed but not refused: keep the credential and try ONE more time. A second failure leaves
        // it idle until the next request or launch.
        if (_refreshRetryArmed)
        {
            HlsAudioPlayer.Log("scheduled token refresh: still failing — the credential is kept and the next stream open or launch will try again");
            return;
        }
        // The flag is set before the retry is scheduled. Only a stored JWT clears it, so
        // consecutive failures get exactly one retry between successes.
        _refreshRetryArmed = true;
        HlsAudioPlayer.Log($"scheduled token refresh: retrying once in {RefreshFailurePolicy.RetryAfter.TotalSeconds:0}s");
        try
        {
            _refreshTimer.Change(RefreshFailurePolicy.RetryAfter, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // shutdown raced the retry — nothing more to schedule
        }
    }

    /// <summary>Ensures a fresh access token (refreshing within 60 s of expiry) without an API
    /// round-trip, for callers that put the token on the wire themselves. The refresh outcome is
    /// not reported; the server stays the authority.</summary>
    public async Task EnsureFreshAccessTokenAsync(CancellationToken ct = default)
    {
        // The 60 s margin keeps a token that is about to lapse from going onto the wire.
        if (!string.IsNullOrEmpty(_accessToken)
            && DateTimeOffset.UtcNow < _accessTokenExpiresAt - TimeSpan.FromSeconds(60))
        {
            return;
        }
        // The outcome is ignored. If the refresh fails, _accessToken stays as it was, possibly
        // stale or null.
        await RefreshAsync(ct);
    }

    private static DateTimeOffset? TokenExpiry(string jwt)
    {
        try
        {
            var segments = jwt.Split('.');
            if (segments.Length < 2)
            {
                return null;
            }
            // The JWT payload is base64url; it is mapped to the standard alphabet so Convert can
            // read it.
            var b64 = segments[1].Replace('-', '+').Replace('_', '/');
            // The segment is padded to a multiple of 4. A 22-character segment gets (4 - 22 % 4) %
            // 4 = 2 '=' characters; a 24-character segment gets (4 - 0) % 4 = 0.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            return doc.RootElement.TryGetProperty("exp", out var exp)
                ? DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64())
                : null;
        }
        catch
        {
            // A malformed token yields null, and the caller falls back to the 15-minute lifetime.
            return null;
        }
    }

    /// <summary>Rotates the session's credential pair through one shared, locked path, so concurrent
    /// callers never spend the single-use refresh token twice: one caller runs the POST, the rest wait
    /// on the lock and find the rotation landed.
    /// <para>
    /// Only a refusal that <see cref="RefreshFailurePolicy"/> classifies as dead ends the session and
    /// forgets the credential. Every other failure keeps the credential and reports
    /// <see cref="RefreshOutcome.KeepAndRetry"/>.
    /// </para></summary>
    public async Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
    {
        // The epoch is read before waiting on the lock, not after. A rotation or sign-out that
        // lands while this caller waits then shows up as a changed epoch, and the refresh token
        // this caller would have sent is never spent a second time.
        var epochBefore = Interlocked.Read(ref _sessionEpoch);
        await _refreshLock.WaitAsync(ct);
        try
        {
            if (Interlocked.Read(ref _sessionEpoch) != epochBefore)
            {
                // The session changed while this caller waited. A null access token means it was
                // dropped; otherwise another caller already stored a fresh pair, and that counts
                // as this caller's refresh.
                return _accessToken is null ? RefreshOutcome.SessionGone : RefreshOutcome.Refreshed;
            }
            var refresh = _settings.Current.RefreshToken;
            if (string.IsNullOrEmpty(refresh))
            {
                return RefreshOutcome.SessionGone;
            }
            // This gate short-circuits without touching the network. A refresh asked for too soon
            // after a failure reports KeepAndRetry straight away.
            if (DateTimeOffset.UtcNow - _lastRefreshFailure < RefreshFailurePolicy.MinInterval)
            {
                return RefreshOutcome.KeepAndRetry;
            }
            HttpResponseMessage res;
            try
            {
                res = await _http.PostAsJsonAsync(
                    "auth/refresh", new { refreshToken = refresh, deviceId = _settings.Current.DeviceId }, Json, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return NoteFailureLocked("could not be reached (" + ex.GetType().Name + ")");
            }
            using (res)
            {
                // A sign-in that stored a new session while the POST was out owns the credential
                // now; this answer belongs to the old session and is neither stored nor acted on.
                if (Interlocked.Read(ref _sessionEpoch) != epochBefore)
                {
                    return _accessToken is null ? RefreshOutcome.SessionGone : RefreshOutcome.Refreshed;
                }
                if (!res.IsSuccessStatusCode)
                {
                    var (code, message) = await ReadErrorAsync(res, ct);
                    // Only a Dead classification forgets the credential. Every other non-success
                    // status keeps it and arms the failure gate.
                    if (RefreshFailurePolicy.Classify(res.StatusCode, code) == RefreshFailureAction.Dead)
                    {
                        HlsAudioPlayer.Log($"token refresh refused ({(int)res.StatusCode} {code}) — the session is over: {message}");
                        DropSessionLocked();
                        return RefreshOutcome.SessionGone;
                    }
                    return NoteFailureLocked($"{(int)res.StatusCode} {code}");
                }
                var pair = await res.Content.ReadFromJsonAsync<TokenPair>(Json, ct);
                if (pair is null)
                {
                    return NoteFailureLocked("200 with an unreadable body");
                }
                // StoreTokens → ScheduleProactiveRefresh: the successful rotation re-arms the
                // proactive timer off the new JWT.
                StoreTokens(pair.AccessToken, pair.RefreshToken);
                // This is cleared after StoreTokens, so the next RefreshAsync is not held back by
                // an earlier failure.
                _lastRefreshFailure = DateTimeOffset.MinValue; // recovery clears the failure marker
                return RefreshOutcome.Refreshed;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>Notes a failed refresh INSIDE the refresh lock, so the
    /// <see cref="_lastRefreshFailure"/> gate is exactly as fresh as the most recently finished run.</summary>
    private RefreshOutcome NoteFailureLocked(string why)
    {
        _lastRefreshFailure = DateTimeOffset.UtcNow;
        HlsAudioPlayer.Log("token refresh failed (" + why + ") — keeping the credential");
        return RefreshOutcome.KeepAndRetry;
    }

    /// <summary>Reads the <c>{error:{code,message}}</c> envelope, falling back to a bare reason
    /// phrase — the same shape <see cref="ThrowIfError"/> rebuilds into a typed exception.</summary>
    private static async Task<(string Code, string Message)> ReadErrorAsync(
        HttpResponseMessage res, CancellationToken ct)
    {
        // These defaults stand when the body has no envelope, or has one with empty fields.
        var code = "HTTP_" + (int)res.StatusCode;
        var message = res.ReasonPhrase ?? "request failed";
        try
        {
            var env = await res.Content.ReadFromJsonAsync<ApiError>(Json, ct);
            if (env?.Error is { } err)
            {
                // An empty code or message in the envelope keeps the status-based default, so
                // neither part of the result is ever empty.
                code = string.IsNullOrEmpty(err.Code) ? code : err.Code;
                message = string.IsNullOrEmpty(err.Message) ? message : err.Message;
            }
        }
        catch
        {
            // non-JSON body (a gateway page) — the reason phrase stands in
        }
        return (code, message);
    }

    /// <summary>Drops the session — in-memory token and refresh token — so the next start is a clean
    /// sign-in. Called when signing out, and when the server refuses a refresh token outright.</summary>
    public void DropSession()
    {
        // Dropping takes the same lock as refresh, so a rotation in flight cannot store tokens
        // after the drop. Waiting refreshers then see the epoch change with a null token and
        // report SessionGone.
        _refreshLock.Wait();
        try
        {
            DropSessionLocked();
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private void DropSessionLocked()
    {
        _accessToken = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        // The proactive timer is stopped so no scheduled refresh runs for a session that no longer
        // exists.
        try { _refreshTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
        _settings.Current.RefreshToken = null;
        _settings.Save();
        Interlocked.Increment(ref _sessionEpoch);
    }

    // ---- reads -------------------------------------------------------------

    public async Task<UserProfile?> GetMeAsync(CancellationToken ct = default)
    {
        var me = await GetAsync<UserProfile>("users/me", ct);
        if (me is not null)
        {
            // CurrentUser is rebuilt from the profile, so a later refresh that carries no user
            // keeps these values.
            CurrentUser = new UserSummary { Id = me.Id, Handle = me.Handle, StationId = me.StationId, AvatarColor = me.AvatarColor };
        }
        return me;
    }

    public Task<List<UserSession>?> GetSessionsAsync(CancellationToken ct = default) =>
        GetAsync<List<UserSession>>("auth/sessions", ct);

    /// <summary>Revokes one of the account's own sessions — the per-device sign-out.</summary>
    public Task RevokeSessionAsync(string id, CancellationToken ct = default) =>
        SendAsync<object?>(() => new HttpRequestMessage(HttpMethod.Delete, "auth/sessions/" + Esc(id)), ct);

    /// <summary>GET /platform/config.</summary>
    public Task<PlatformConfig?> GetPlatformConfigAsync(CancellationToken ct = default) =>
        GetAsync<PlatformConfig>("platform/config", ct);

    /// <summary>GET /platform/client-version/{clientId}.</summary>
    public Task<ClientVersionPolicy?> GetClientVersionPolicyAsync(string clientId, CancellationToken ct = default) =>
        GetAsync<ClientVersionPolicy>("platform/client-version/" + Esc(clientId), ct);

    public Task<List<PublicFrequency>?> GetPublicFrequenciesAsync(CancellationToken ct = default) =>
        GetAsync<List<PublicFrequency>>("frequencies/public", ct);

    /// <summary>GET /public/stations/stats — platform-wide station statistics.</summary>
    public Task<PublicStationStats?> GetStationStatsAsync(CancellationToken ct = default) =>
        GetAsync<PublicStationStats>("public/stations/stats", ct);

    /// <summary>GET /stations/stats/mine — the signed-in user's own station metrics.</summary>
    public Task<MyStationStats?> GetMyStationStatsAsync(CancellationToken ct = default) =>
        GetAsync<MyStationStats>("stations/stats/mine", ct);

    /// <summary>GET /health — reachability probe. A non-2xx answer or a transport failure yields null
    /// instead of throwing, because a probe that cannot reach the host is itself the answer.</summary>
    public async Task<HealthResponse?> GetHealthAsync(CancellationToken ct = default)
    {
        try
        {
            using var res = await _http.GetAsync("health", ct);
            // A reachable but unhealthy host is reported the same way as an unreachable one.
            if (!res.IsSuccessStatusCode)
            {
                return null;
            }
            return await res.Content.ReadFromJsonAsync<HealthResponse>(Json, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException also covers cancellation through ct, so a cancelled probe
            // returns null as well.
            return null;
        }
    }

    public Task<List<MyFrequency>?> GetMyFrequenciesAsync(CancellationToken ct = default) =>
        GetAsync<List<MyFrequency>>("frequencies", ct);

    public Task<FrequencyDetail?> GetFrequencyAsync(string id, CancellationToken ct = default) =>
        GetAsync<FrequencyDetail>("frequencies/" + Esc(id), ct);

    public Task<List<Channel>?> GetChannelsAsync(string frequencyId, CancellationToken ct = default) =>
        GetAsync<List<Channel>>("frequencies/" + Esc(frequencyId) + "/channels", ct);

    // ---- tune / mint -------------------------------------------------------

    /// <summary>Direct entry tuning by number, with an optional access code.</summary>
    public Task<Frequency?> TuneByNumberAsync(int khz, string? accessCode = null, CancellationToken ct = default) =>
        PostAsync<Frequency>("frequencies/tune-by-number", accessCode is null ? new { khz } : new { khz, accessCode }, ct);

    /// <summary>POST /frequencies/{id}/tune.</summary>
    public Task<TuneResult?> TuneAsync(string frequencyId, CancellationToken ct = default) =>
        PostAsync<TuneResult>("frequencies/" + Esc(frequencyId) + "/tune", new { force = false }, ct);

    /// <summary>POST /listen/{id}/ticket — mints a listen ticket. The optional <c>takeover</c> body
    /// asks the server to hand over the slot.</summary>
    public Task<ListenTicketResponse?> MintListenTicketAsync(string frequencyId, bool takeover = false, CancellationToken ct = default) =>
        SendAsync<ListenTicketResponse>(() => new HttpRequestMessage(HttpMethod.Post, "listen/" + Esc(frequencyId) + "/ticket")
        {
            Content = takeover ? JsonContent.Create(new { takeover = true }, options: Json) : null,
        }, ct);

    /// <summary>DELETE /listen/{id}/ticket — release on tune-away. Best-effort: failures are logged
    /// and swallowed.</summary>
    public async Task ReleaseListenTicketAsync(string frequencyId, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<Ok>(() => new HttpRequestMessage(HttpMethod.Delete, "listen/" + Esc(frequencyId) + "/ticket"), ct);
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log("listen ticket release failed (harmless): " + ex.Message);
        }
    }

    // ---- favorites ---------------------------------------------------------

    public Task<List<Favorite>?> GetFavoritesAsync(CancellationToken ct = default) =>
        GetAsync<List<Favorite>>("favorites", ct);

    public Task<Favorite?> SetFavoriteAsync(int slot, string frequencyId, CancellationToken ct = default) =>
        SendAsync<Favorite>(() => new HttpRequestMessage(HttpMethod.Put, $"favorites/{slot}")
        {
            Content = JsonContent.Create(new { frequencyId }, options: Json),
        }, ct);

    public Task DeleteFavoriteAsync(int slot, CancellationToken ct = default) =>
        SendAsync<Ok>(() => new HttpRequestMessage(HttpMethod.Delete, $"favorites/{slot}"), ct);

    // ---- logo URL ------------------------------------------------------------

    public string LogoUrl(string frequencyId, int logoVersion) =>
        LogoUrlFor("frequencies/" + Esc(frequencyId), logoVersion);

    /// <summary>Organization logo URL, relative to <see cref="BaseAddress"/>.</summary>
    public string OrgLogoUrl(string organizationId, int logoVersion) =>
        LogoUrlFor("orgs/" + Esc(organizationId), logoVersion);

    /// <summary>
    /// BaseAddress is always set by the constructor. The version goes into the query so each logo
    /// version is a distinct URL.
    /// </summary>
    private string LogoUrlFor(string owner, int logoVersion)
    {
        // Always requests the PNG form of the logo.
        return new Uri(BaseAddress!, $"{owner}/logo?v={logoVersion}&format=png").ToString();
    }

    // ---- account deletion --------------------------------------------------

    public Task RequestDeletionCodeAsync(CancellationToken ct = default) =>
        SendAsync<Ok>(() => new HttpRequestMessage(HttpMethod.Post, "users/me/deletion-code"), ct);

    public Task<AccountDeletionSchedule?> DeleteAccountAsync(string code, CancellationToken ct = default) =>
        SendAsync<AccountDeletionSchedule>(() => new HttpRequestMessage(HttpMethod.Delete, "users/me")
        {
            Content = JsonContent.Create(new DeleteAccountBodyInput { Code = code }, options: Json),
        }, ct);

    // ---- core --------------------------------------------------------------

    private static string Esc(string id) => Uri.EscapeDataString(id);

    private Task<T?> GetAsync<T>(string path, CancellationToken ct) =>
        SendAsync<T>(() => new HttpRequestMessage(HttpMethod.Get, path), ct);

    private Task<T?> PostAsync<T>(string path, object? body, CancellationToken ct) =>
        SendAsync<T>(() => new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: Json),
        }, ct);

    /// <summary>Core request path — attaches the JWT, and on 401 re-mints once then retries.</summary>
    private async Task<T?> SendAsync<T>(Func<HttpRequestMessage> make, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A fresh request is built for each attempt because an HttpRequestMessage cannot be
            // sent twice; this is why callers pass a factory rather than a message.
            using var req = make();
            if (!string.IsNullOrEmpty(_accessToken))
            {
                // Without a token the request goes out unauthenticated; a resulting 401 then
                // drives the refresh below.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }
            using var res = await _http.SendAsync(req, ct);
            // Only the first attempt triggers a refresh, so each call makes at most two sends. A
            // 401 on the retry goes straight to the error below.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                switch (await RefreshAsync(ct))
                {
                    case RefreshOutcome.Refreshed:
                        continue; // fresh token in hand — retry the call
                    // KeepAndRetry is reported as a 503 rather than the original 401, so callers
                    // do not treat a kept session as signed out.
                    case RefreshOutcome.KeepAndRetry:
                        // The rotation could not be completed; the credential is kept — say so.
                        throw new FrequencyApiException(
                            System.Net.HttpStatusCode.ServiceUnavailable, "REFRESH_UNAVAILABLE",
                            "the token refresh is unavailable; the session is intact");
                    default:
                        break; // dead — fall through to the 401 error below
                }
            }
            await ThrowIfError(res, ct);
            // A 204 yields default without reading the body; any other success is deserialized as
            // T.
            return res.StatusCode == System.Net.HttpStatusCode.NoContent
                ? default
                : await res.Content.ReadFromJsonAsync<T>(Json, ct);
        }
        return default;
    }

    private static async Task ThrowIfError(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode)
        {
            return;
        }
        var (code, message) = await ReadErrorAsync(res, ct);
        throw new FrequencyApiException(res.StatusCode, code, message, ReadRetryAfter(res));
    }

    /// <summary>Wait named in Retry-After: delta-seconds first, else the HTTP-date form against the
    /// UTC clock. Null when absent or already past.</summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage res)
    {
        var header = res.Headers.RetryAfter;
        if (header is null)
        {
            return null;
        }
        if (header.Delta is { } seconds)
        {
            // A zero or negative delta is treated as no wait.
            return seconds > TimeSpan.Zero ? seconds : null;
        }
        if (header.Date is { } at)
        {
            // The date form is measured against the current UTC clock, so a date already past
            // gives null.
            var wait = at - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : null;
        }
        return null;
    }

    public void Dispose()
    {
        // The timer is disposed first so no new scheduled refresh starts while the HttpClient is
        // being disposed.
        _refreshTimer.Dispose();
        _http.Dispose();
    }
}

/// <summary>
/// The control-plane's <c>GET /health</c> answer.
/// </summary>
public sealed class HealthResponse
{
    public bool Ok { get; set; }
    public string Service { get; set; } = "";
    public string Version { get; set; } = "";
    public List<string> Capabilities { get; set; } = [];
}
