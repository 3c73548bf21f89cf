using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Tuner.Services.Api.Generated;

namespace ControlPlane;

public sealed class User
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required string Handle { get; init; }
    public required string DisplayName { get; init; }
    public string? AvatarColor { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>Set while the account is scheduled for deletion.</summary>
    public DateTimeOffset? PurgeAfter { get; set; }
}

public sealed class Session
{
    public required string Id { get; init; }
    public required string UserId { get; init; }
    public required string DeviceId { get; init; }
    public required string ClientId { get; init; }
    public required string RefreshToken { get; set; }
    public bool Live { get; set; } = true;
}

public sealed class Freq(SeedFrequency seed)
{
    public SeedFrequency Seed { get; } = seed;
    public string Id => Seed.Id;
    public int Khz => Seed.Khz;
    public bool Listed => Seed.PubliclyListable;
    public bool Broadcast => Seed.Mode == FrequencyMode.Broadcast;
    public string? OwnerId { get; set; }
    /// <summary>User id → role ("owner", "listener").</summary>
    public Dictionary<string, string> Members { get; } = [];
    public HashSet<string> Banned { get; } = [];
    public FrequencySuspension? Suspension { get; set; } = seed.Suspension;
    /// <summary>Index of the now-playing line on the air.</summary>
    public int Line { get; set; }

    public NowPlaying? NowPlaying => Seed.NowPlaying.Count == 0 ? null : Seed.NowPlaying[Line % Seed.NowPlaying.Count];

    /// <summary>The line as the client shows it: "title — artist", the title, or the text.</summary>
    public string? NowPlayingTag => NowPlaying is not { } np ? null
        : !string.IsNullOrWhiteSpace(np.TrackTitle)
            ? string.IsNullOrWhiteSpace(np.TrackArtist) ? np.TrackTitle : $"{np.TrackTitle} — {np.TrackArtist}"
            : np.Text;
}

/// <summary>Whose access token a request carries.</summary>
public sealed record Who(Session Session, User User);
public sealed record IssuedCode(string Code, DateTimeOffset Expires);
public sealed record MediaJoin(string SessionId, string FrequencyId, DateTimeOffset Expires);
public sealed record Ticket(string Id, string SessionId, string UserId, string FrequencyId, DateTimeOffset Expires);

/// <summary>The stand-in's whole state, and the rules each call applies to it.</summary>
public sealed class Plane : IDisposable
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    public const int TicketSeconds = 300;
    public const int GraceDays = 30;
    public const int MaxSessions = 5;
    public const int FavoriteSlots = 6;
    public const string MemberRole = "listener";

    /// <summary>What the client reads off GET health.</summary>
    public static readonly string[] Capabilities =
    [
        "station-live-stages", "station-on-frequency", "hls-tickets", "list-media-node-status",
        "session-seats", "favorites", "user-directory-events", "account-deletion", "stream-health",
        "private-station-stats", "frequency-suspension",
    ];

    private readonly object _gate = new();
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, User> _users = [];
    private readonly Dictionary<string, Session> _sessions = [];
    private readonly Dictionary<string, Freq> _freqs = [];
    private readonly Dictionary<string, IssuedCode> _signInCodes = [];
    private readonly Dictionary<string, IssuedCode> _deletionCodes = [];
    private readonly Dictionary<string, List<DateTimeOffset>> _codeRequests = [];
    private readonly Dictionary<string, MediaJoin> _joins = [];
    private readonly List<Ticket> _tickets = [];
    /// <summary>(user id, slot) → frequency id.</summary>
    private readonly Dictionary<(string UserId, int Slot), string> _favorites = [];
    private readonly Dictionary<string, string> _lastCodes = [];
    private readonly Timer? _nowPlayingTimer;

    public Seed Seed { get; }
    public Hub Hub { get; } = new();

    public Plane(Seed seed)
    {
        Seed = seed;
        foreach (var u in seed.Users)
            _users[u.Id] = new User { Id = u.Id, Email = Norm(u.Email), Handle = u.Handle, DisplayName = u.DisplayName, AvatarColor = u.AvatarColor };
        foreach (var f in seed.Frequencies)
        {
            var freq = new Freq(f);
            if (f.OwnerEmail is { } owner && UserByEmail(owner) is { } o)
            {
                freq.OwnerId = o.Id;
                freq.Members[o.Id] = "owner";
            }
            foreach (var banned in f.BannedEmails)
                if (UserByEmail(banned) is { } b) freq.Banned.Add(b.Id);
            _freqs[f.Id] = freq;
        }
        if (seed.NowPlayingEverySeconds > 0)
        {
            var every = TimeSpan.FromSeconds(seed.NowPlayingEverySeconds);
            _nowPlayingTimer = new Timer(_ => _ = RotateNowPlayingAsync(), null, every, every);
        }
    }

    public void Dispose() => _nowPlayingTimer?.Dispose();

    // ---- for a test in the same process ------------------------------------

    /// <summary>The last code "emailed" to <paramref name="email"/> (sign-in or deletion).</summary>
    public string? LastCode(string email)
    {
        lock (_gate) return _lastCodes.GetValueOrDefault(Norm(email));
    }

    /// <summary>Hands a frequency to another owner (or none), as the operators' own tools would.</summary>
    public void SetOwner(string frequencyId, string? ownerEmail)
    {
        lock (_gate)
        {
            var f = _freqs[frequencyId];
            if (f.OwnerId is { } old) f.Members.Remove(old);
            f.OwnerId = ownerEmail is null ? null : UserByEmail(ownerEmail)!.Id;
            if (f.OwnerId is { } now) f.Members[now] = "owner";
        }
    }

    /// <summary>Puts the station's next now-playing line on the air and tells its subscribers.</summary>
    public async Task AdvanceNowPlayingAsync(string frequencyId)
    {
        NowPlaying? line;
        lock (_gate)
        {
            var f = _freqs[frequencyId];
            f.Line++;
            line = f.NowPlaying;
        }
        await Hub.PushAsync(c => c.Subscribed(frequencyId),
            new { type = "station.nowPlaying", frequencyId, nowPlaying = line });
        await Hub.PushAsync(c => c.Subscribed(frequencyId),
            new { type = "channel.updated", frequencyId });
    }

    private async Task RotateNowPlayingAsync()
    {
        List<string> onAir;
        lock (_gate)
        {
            onAir = _freqs.Values
                .Where(f => f.Seed.NowPlaying.Count > 1 && f.Suspension is null && f.Seed.LiveState == StationLiveStage.Live)
                .Select(f => f.Id).ToList();
        }
        foreach (var id in onAir) await AdvanceNowPlayingAsync(id);
    }

    // ---- helpers ------------------------------------------------------------

    public static string Norm(string email) => email.Trim().ToLowerInvariant();

    private User? UserByEmail(string email)
    {
        var e = Norm(email);
        return _users.Values.FirstOrDefault(u => u.Email == e);
    }

    public static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiError { Error = new ApiErrorBody { Code = code, Message = message } }, statusCode: status);

    public static IResult Unauthenticated() => Error(401, "UNAUTHENTICATED", "sign in first");
    private static IResult BadBody() => Error(400, "BAD_REQUEST", "the request body is not what this call takes");
    private static IResult NotFound(string what) => Error(404, "NOT_FOUND", what);
    public static IResult Empty() => Results.Json(new Ok());

    private static string Random6() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    private static string RandomId(string prefix) => prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    private static string RandomToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static async Task<T?> Body<T>(HttpContext ctx) where T : class
    {
        if (!ctx.Request.HasJsonContentType()) return null;
        try
        {
            return await ctx.Request.ReadFromJsonAsync<T>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Mail(string email, string what, string code)
    {
        _lastCodes[Norm(email)] = code;
        Console.WriteLine($"[mail] to {email}: your {what} code is {code}");
    }

    /// <summary>At most five codes per address in ten minutes.</summary>
    private bool RateLimited(string key, out TimeSpan retryAfter)
    {
        var now = DateTimeOffset.UtcNow;
        var list = _codeRequests.TryGetValue(key, out var l) ? l : _codeRequests[key] = [];
        list.RemoveAll(t => now - t > TimeSpan.FromMinutes(10));
        retryAfter = list.Count == 0 ? TimeSpan.Zero : list[0] + TimeSpan.FromMinutes(10) - now;
        if (list.Count >= 5) return true;
        list.Add(now);
        return false;
    }

    private static IResult RateLimitedAnswer(HttpContext ctx, TimeSpan retryAfter)
    {
        ctx.Response.Headers.RetryAfter = ((int)Math.Ceiling(retryAfter.TotalSeconds)).ToString();
        return Error(429, "RATE_LIMITED", "too many codes asked for; wait a little");
    }

    // ---- tokens -------------------------------------------------------------

    /// <summary>A JWT-shaped access token: readable <c>exp</c>, signed with this process's key.</summary>
    private string MintAccess(Session s)
    {
        var header = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var now = DateTimeOffset.UtcNow;
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = s.UserId,
            sid = s.Id,
            iat = now.ToUnixTimeSeconds(),
            exp = (now + AccessLifetime).ToUnixTimeSeconds(),
            jti = RandomId(""),
        }));
        return $"{header}.{payload}.{Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(header + "." + payload)))}";
    }

    /// <summary>The live session an access token belongs to, or null.</summary>
    public Who? Authenticate(string? accessToken)
    {
        if (string.IsNullOrEmpty(accessToken)) return null;
        var parts = accessToken.Split('.');
        if (parts.Length != 3) return null;
        var sig = Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(parts[2]))) return null;
        string sid;
        try
        {
            using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (DateTimeOffset.FromUnixTimeSeconds(doc.RootElement.GetProperty("exp").GetInt64()) <= DateTimeOffset.UtcNow) return null;
            sid = doc.RootElement.GetProperty("sid").GetString()!;
        }
        catch (Exception)
        {
            return null;
        }
        lock (_gate)
        {
            return _sessions.TryGetValue(sid, out var s) && s.Live && _users.TryGetValue(s.UserId, out var u) ? new Who(s, u) : null;
        }
    }

    public Who? Caller(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Authenticate(header["Bearer ".Length..].Trim()) : null;
    }

    private static UserSummary Summary(User u, string stationId) =>
        new() { Id = u.Id, Handle = u.Handle, StationId = stationId, AvatarColor = u.AvatarColor };

    private string StationIdOf(User u) => _freqs.Values.FirstOrDefault(f => f.OwnerId == u.Id)?.Id ?? "";

    /// <summary>Ends a session: its refresh token dies, its tickets are dropped and its sockets
    /// close — the realtime one with <paramref name="closeCode"/>.</summary>
    private async Task EndSessionsAsync(IReadOnlyCollection<Session> sessions, int closeCode, string why)
    {
        var ids = sessions.Select(s => s.Id).ToHashSet();
        List<string> touched;
        lock (_gate)
        {
            foreach (var s in sessions) s.Live = false;
            touched = _tickets.Where(t => ids.Contains(t.SessionId)).Select(t => t.FrequencyId).Distinct().ToList();
            _tickets.RemoveAll(t => ids.Contains(t.SessionId));
        }
        await Hub.CloseAsync(c => ids.Contains(c.SessionId) && c.SignalFrequencyId is null, closeCode, why);
        var signals = Hub.Where(c => ids.Contains(c.SessionId) && c.SignalFrequencyId is not null);
        foreach (var c in signals) c.Present = false;
        await Task.WhenAll(signals.Select(c => Hub.CloseAsync(c, 1000, why)));
        foreach (var f in touched.Concat(signals.Select(c => c.SignalFrequencyId!)).Distinct()) await RosterAsync(f);
    }

    // ---- auth -------------------------------------------------------------------

    public sealed record EmailBody(string? Email);

    public async Task<IResult> RequestCode(HttpContext ctx)
    {
        var body = await Body<EmailBody>(ctx);
        if (body?.Email is not { } email || !email.Contains('@')) return Error(400, "INVALID_EMAIL", "that is not an email address");
        lock (_gate)
        {
            if (RateLimited("signin:" + Norm(email), out var wait)) return RateLimitedAnswer(ctx, wait);
            // A new code replaces the one sent before it.
            var code = Random6();
            _signInCodes[Norm(email)] = new IssuedCode(code, DateTimeOffset.UtcNow + CodeLifetime);
            Mail(email, "sign-in", code);
        }
        return Empty();
    }

    public sealed record VerifyBody(string? Email, string? Code, string? DeviceId, string? ClientId, string? Handle, string? DisplayName);

    public async Task<IResult> VerifyCode(HttpContext ctx)
    {
        var body = await Body<VerifyBody>(ctx);
        if (body?.Email is null || body.Code is null || string.IsNullOrEmpty(body.DeviceId)) return BadBody();
        var email = Norm(body.Email);
        AuthSession answer;
        List<Session> superseded;
        lock (_gate)
        {
            if (!_signInCodes.TryGetValue(email, out var issued) || issued.Code != body.Code || issued.Expires < DateTimeOffset.UtcNow)
                return Error(400, "INVALID_CODE", "that code is wrong or has expired");

            var user = UserByEmail(email);
            if (user?.PurgeAfter < DateTimeOffset.UtcNow)
            {
                // Past its grace period the account is gone for good.
                _users.Remove(user!.Id);
                user = null;
            }
            if (user is null)
            {
                // The code stays good, so the sign-up resubmits it.
                if (string.IsNullOrWhiteSpace(body.Handle) || string.IsNullOrWhiteSpace(body.DisplayName))
                    return Error(400, "SIGNUP_REQUIRED", "this email is new here: choose a callsign and a display name");
                if (_users.Values.Any(u => string.Equals(u.Handle, body.Handle.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "HANDLE_TAKEN", "that callsign is taken");
            }

            var clientId = body.ClientId ?? "";
            var live = _sessions.Values.Where(s => s.Live && user is not null && s.UserId == user.Id && s.ClientId == clientId).ToList();
            // A new sign-in on the same install takes the place of the session it had.
            superseded = live.Where(s => s.DeviceId == body.DeviceId).ToList();
            if (live.Count - superseded.Count >= MaxSessions)
                return Error(409, "SESSION_CONFLICT", $"this account already has {MaxSessions} sign-ins");

            if (user is null)
            {
                user = new User
                {
                    Id = RandomId("u-"),
                    Email = email,
                    Handle = body.Handle!.Trim(),
                    DisplayName = body.DisplayName!.Trim(),
                    AvatarColor = "#8ac926",
                };
                _users[user.Id] = user;
            }
            _signInCodes.Remove(email);
            var cancelled = user.PurgeAfter is not null;
            user.PurgeAfter = null;
            foreach (var s in superseded) s.Live = false;

            var session = new Session { Id = RandomId("s-"), UserId = user.Id, DeviceId = body.DeviceId, ClientId = clientId, RefreshToken = RandomToken() };
            _sessions[session.Id] = session;
            answer = new AuthSession
            {
                AccessToken = MintAccess(session),
                RefreshToken = session.RefreshToken,
                User = Summary(user, StationIdOf(user)),
                DeletionCancelled = cancelled,
            };
        }
        if (superseded.Count > 0) await EndSessionsAsync(superseded, 4002, "a newer sign-in on this device took this session's place");
        return Results.Json(answer);
    }

    public sealed record RefreshBody(string? RefreshToken, string? DeviceId);

    public async Task<IResult> Refresh(HttpContext ctx)
    {
        var body = await Body<RefreshBody>(ctx);
        if (body?.RefreshToken is null) return BadBody();
        lock (_gate)
        {
            var s = _sessions.Values.FirstOrDefault(s => s.Live && s.RefreshToken == body.RefreshToken);
            if (s is null || s.DeviceId != body.DeviceId)
                return Error(401, "INVALID_REFRESH_TOKEN", "that refresh token is unknown, spent or revoked");
            s.RefreshToken = RandomToken();
            return Results.Json(new TokenPair { AccessToken = MintAccess(s), RefreshToken = s.RefreshToken });
        }
    }

    public IResult Sessions(HttpContext ctx)
    {
        if (Caller(ctx) is not var (me, user)) return Unauthenticated();
        lock (_gate)
        {
            return Results.Json(_sessions.Values.Where(s => s.Live && s.UserId == user.Id)
                .Select(s => new UserSession { Id = s.Id, Current = s.Id == me.Id }).ToList());
        }
    }

    public async Task<IResult> RevokeSession(HttpContext ctx, string id)
    {
        if (Caller(ctx) is not var (_, user)) return Unauthenticated();
        Session? s;
        lock (_gate)
        {
            s = _sessions.GetValueOrDefault(id);
            if (s is null || !s.Live || s.UserId != user.Id) return NotFound("no such session");
        }
        await EndSessionsAsync([s], 4001, "signed out");
        return Empty();
    }

    public async Task<IResult> PasskeyLoginOptions(HttpContext ctx)
    {
        var body = await Body<EmailBody>(ctx);
        if (body?.Email is not { } email || !email.Contains('@')) return Error(400, "INVALID_EMAIL", "that is not an email address");
        string userId;
        lock (_gate) userId = UserByEmail(email)?.Id ?? RandomId("u-");
        // No passkeys are registered here, so no credential is named: the platform finds none. A
        // passkey belongs to a domain, not an address, so the relying party is localhost.
        return Results.Json(new
        {
            userId,
            options = new
            {
                challenge = RandomToken(),
                rpId = "localhost",
                timeout = 60000,
                userVerification = "preferred",
                allowCredentials = Array.Empty<object>(),
            },
        });
    }

    public static IResult PasskeyLoginVerify() =>
        Error(400, "WEBAUTHN_FAILED", "no passkey is registered for this account");

    // ---- account ------------------------------------------------------------------

    public IResult Me(HttpContext ctx)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        lock (_gate)
        {
            return Results.Json(new UserProfile
            {
                Id = u.Id, Email = u.Email, Handle = u.Handle, DisplayName = u.DisplayName,
                StationId = StationIdOf(u), AvatarColor = u.AvatarColor, CreatedAt = u.CreatedAt,
            });
        }
    }

    public IResult DeletionCode(HttpContext ctx)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        lock (_gate)
        {
            if (RateLimited("delete:" + u.Id, out var wait)) return RateLimitedAnswer(ctx, wait);
            var code = Random6();
            _deletionCodes[u.Id] = new IssuedCode(code, DateTimeOffset.UtcNow + CodeLifetime);
            Mail(u.Email, "account deletion", code);
        }
        return Empty();
    }

    public async Task<IResult> DeleteAccount(HttpContext ctx)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        var body = await Body<DeleteAccountBodyInput>(ctx);
        AccountDeletionSchedule schedule;
        List<Session> sessions;
        lock (_gate)
        {
            if (body is null || !_deletionCodes.TryGetValue(u.Id, out var issued) || issued.Code != body.Code || issued.Expires < DateTimeOffset.UtcNow)
                return Error(401, "INVALID_CODE", "that code is wrong or has expired");
            var owned = _freqs.Values.Where(f => f.OwnerId == u.Id).Select(f => f.Id).ToList();
            if (owned.Count > 0)
                return Error(409, "OWNS_FREQUENCIES", "this account still owns " + string.Join(", ", owned));
            _deletionCodes.Remove(u.Id);
            u.PurgeAfter = DateTimeOffset.UtcNow.AddDays(GraceDays);
            schedule = new AccountDeletionSchedule { PurgeAfter = u.PurgeAfter.Value.ToString("O"), GraceDays = GraceDays };
            sessions = _sessions.Values.Where(s => s.Live && s.UserId == u.Id).ToList();
        }
        await EndSessionsAsync(sessions, 4003, "the account was deleted");
        return Results.Json(schedule);
    }

    // ---- platform -------------------------------------------------------------------

    public IResult Health() => Results.Json(new { ok = true, service = "control-plane-stand-in", version = Seed.Version, capabilities = Capabilities });

    public IResult Config() => Results.Json(new PlatformConfig { Bands = Seed.Bands });

    public IResult ClientVersion(string clientId) =>
        Seed.ClientVersions.TryGetValue(clientId, out var v)
            ? Results.Json(new { clientId, minVersion = v.MinVersion, feedUrl = v.FeedUrl })
            : NotFound("no policy for that client");

    // ---- directory ----------------------------------------------------------------------

    private bool Visible(Freq f, string? userId) => f.Listed || (userId is not null && f.Members.ContainsKey(userId));

    private static FrequencyStation? StationOf(Freq f) => f.Seed.Station is not { } s ? null : new FrequencyStation
    {
        Name = s.Name, StationCallsign = s.StationCallsign, BrandColor = s.BrandColor, Format = s.Format,
        Tagline = s.Tagline, HasLogo = false, LogoVersion = 0, NowPlaying = f.NowPlaying,
    };

    private static MediaNodeStatus NodeOf(Freq f) => f.Suspension is null ? f.Seed.MediaNodeStatus : MediaNodeStatus.Stopped;

    public IResult PublicFrequencies(HttpContext ctx)
    {
        var userId = Caller(ctx)?.User.Id;
        lock (_gate)
        {
            // Browsing shows listed frequencies only, members or not.
            return Results.Json(_freqs.Values.Where(f => f.Listed).OrderBy(f => f.Khz).Select(f => new PublicFrequency
            {
                Id = f.Id, Khz = f.Khz, Name = f.Seed.Name, Label = f.Seed.Label, Mode = f.Seed.Mode,
                OrganizationId = f.Seed.OrganizationId, PubliclyListable = true, Station = StationOf(f),
                Suspension = f.Suspension, IsMember = userId is not null && f.Members.ContainsKey(userId),
            }).ToList());
        }
    }

    public IResult MyFrequencies(HttpContext ctx)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        lock (_gate)
        {
            return Results.Json(_freqs.Values.Where(f => f.Members.ContainsKey(u.Id)).OrderBy(f => f.Khz).Select(f => new MyFrequency
            {
                Id = f.Id, Khz = f.Khz, Name = f.Seed.Name, Label = f.Seed.Label, Mode = f.Seed.Mode,
                OrganizationId = f.Seed.OrganizationId, PubliclyListable = f.Listed, Station = StationOf(f),
                Suspension = f.Suspension, OwnerId = f.OwnerId, MediaNodeStatus = NodeOf(f),
            }).ToList());
        }
    }

    public IResult FrequencyDetail(HttpContext ctx, string id)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        lock (_gate)
        {
            if (!_freqs.TryGetValue(id, out var f) || !Visible(f, u.Id)) return NotFound("no such frequency");
            return Results.Json(new FrequencyDetail { MyRole = f.Members.GetValueOrDefault(u.Id), MediaNodeStatus = NodeOf(f) });
        }
    }

    public IResult Channels(HttpContext ctx, string id)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        lock (_gate)
        {
            if (!_freqs.TryGetValue(id, out var f) || !Visible(f, u.Id)) return NotFound("no such frequency");
            return Results.Json(f.Seed.Channels.Select(c => new Channel
            {
                Id = c.Id, IsDefault = c.IsDefault, NowPlayingTag = c.IsDefault ? f.NowPlayingTag : null,
            }).ToList());
        }
    }

    public sealed record TuneByNumberBody(int Khz, string? AccessCode);

    public async Task<IResult> TuneByNumber(HttpContext ctx)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        var body = await Body<TuneByNumberBody>(ctx);
        if (body is null) return BadBody();
        Frequency answer;
        bool joined;
        lock (_gate)
        {
            var f = _freqs.Values.FirstOrDefault(f => f.Khz == body.Khz);
            if (f is null) return NotFound("nothing is on that number");
            if (f.Banned.Contains(u.Id)) return Error(403, "BANNED", "you are banned from this frequency");
            joined = !f.Members.ContainsKey(u.Id);
            if (joined)
            {
                if (f.Seed.AccessCode is { } code && body.AccessCode != code)
                    return Error(403, "ACCESS_CODE_REQUIRED",
                        body.AccessCode is null ? "this station wants its access code" : "that access code is not right");
                f.Members[u.Id] = MemberRole;
            }
            answer = new Frequency { Id = f.Id, Khz = f.Khz, Mode = f.Seed.Mode };
        }
        if (joined)
            await Hub.PushAsync(c => c.UserId == u.Id, new { type = "membership.updated", frequencyId = answer.Id });
        return Results.Json(answer);
    }

    public IResult Tune(HttpContext ctx, string id)
    {
        if (Caller(ctx) is not var (s, u)) return Unauthenticated();
        lock (_gate)
        {
            if (!_freqs.TryGetValue(id, out var f) || !Visible(f, u.Id)) return NotFound("no such frequency");
            if (!f.Members.ContainsKey(u.Id)) return Error(403, "NOT_MEMBER", "join the frequency first");
            if (f.Suspension is not null) return Error(403, "FREQUENCY_SUSPENDED", "this frequency is suspended");
            var token = RandomToken();
            _joins[token] = new MediaJoin(s.Id, f.Id, DateTimeOffset.UtcNow.AddMinutes(10));
            return Results.Json(new TuneResult { MediaNodeStatus = NodeOf(f), MediaNodeAddress = $"/media/{f.Id}/signal", Token = token });
        }
    }

    private IResult Stats(Func<Freq, bool> include)
    {
        lock (_gate)
        {
            // A suspended station reports no live stage: it keeps its place on the dial, marked.
            return Results.Json(new
            {
                stations = _freqs.Values.Where(f => f.Broadcast && f.Suspension is null && include(f)).OrderBy(f => f.Khz)
                    .Select(f => new StationStatsRow { Khz = f.Khz, ListenerCount = ListenerCountLocked(f.Id), LiveState = f.Seed.LiveState })
                    .ToList(),
            });
        }
    }

    public IResult PublicStats() => Stats(f => f.Listed);

    public IResult MyStats(HttpContext ctx) =>
        Caller(ctx) is var (_, u) ? Stats(f => f.Members.ContainsKey(u.Id)) : Unauthenticated();

    // ---- listening ---------------------------------------------------------------------

    /// <summary>Listeners on a frequency: the sessions holding a ticket on it or present on its
    /// signaling socket.</summary>
    private int ListenerCountLocked(string frequencyId)
    {
        var now = DateTimeOffset.UtcNow;
        return _tickets.Where(t => t.FrequencyId == frequencyId && t.Expires > now).Select(t => t.SessionId)
            .Concat(Hub.Where(c => c.SignalFrequencyId == frequencyId && c.Present).Select(c => c.SessionId))
            .Distinct().Count();
    }

    public Task RosterAsync(string frequencyId)
    {
        int count;
        lock (_gate) count = ListenerCountLocked(frequencyId);
        return Hub.PushAsync(c => c.Subscribed(frequencyId),
            new { type = "roster.update", frequencyId, listenerCount = count });
    }

    public sealed record TicketBody(bool Takeover);

    public async Task<IResult> MintTicket(HttpContext ctx, string id)
    {
        if (Caller(ctx) is not var (s, u)) return Unauthenticated();
        var takeover = (await Body<TicketBody>(ctx))?.Takeover ?? false;
        Ticket ticket;
        Ticket? displaced;
        StationLiveStage stage;
        lock (_gate)
        {
            if (!_freqs.TryGetValue(id, out var f) || !Visible(f, u.Id) || !f.Broadcast) return NotFound("no station to listen to");
            if (!f.Members.ContainsKey(u.Id)) return Error(403, "NOT_MEMBER", "join the frequency first");
            if (f.Suspension is not null) return Error(403, "FREQUENCY_SUSPENDED", "this frequency is suspended");
            var now = DateTimeOffset.UtcNow;
            _tickets.RemoveAll(t => t.Expires <= now);
            // One stream per account and station: another install holding it must hand it over.
            displaced = _tickets.FirstOrDefault(t => t.UserId == u.Id && t.FrequencyId == id && t.SessionId != s.Id);
            if (displaced is not null && !takeover)
                return Error(409, "STREAM_CONFLICT", "another install of this account is listening to this station");
            _tickets.RemoveAll(t => t.UserId == u.Id && t.FrequencyId == id);
            ticket = new Ticket(RandomId("t-"), s.Id, u.Id, id, now.AddSeconds(TicketSeconds));
            _tickets.Add(ticket);
            stage = f.Seed.LiveState;
        }
        if (displaced is not null)
            await Hub.PushAsync(c => c.SessionId == displaced.SessionId, new { type = "stream.displaced", frequencyId = id });
        await RosterAsync(id);
        return Results.Json(new ListenTicketResponse
        {
            PlaylistUrl = $"/listen/{id}/live.m3u8?ticket={ticket.Id}",
            ExpiresInSeconds = TicketSeconds,
            StreamHealth = stage == StationLiveStage.Live ? ListenTicketResponseStreamHealth.Live : ListenTicketResponseStreamHealth.Stalled,
        });
    }

    public async Task<IResult> ReleaseTicket(HttpContext ctx, string id)
    {
        if (Caller(ctx) is not var (s, _)) return Unauthenticated();
        int removed;
        lock (_gate) removed = _tickets.RemoveAll(t => t.SessionId == s.Id && t.FrequencyId == id);
        if (removed > 0) await RosterAsync(id);
        return Empty();
    }

    // ---- favorites -------------------------------------------------------------------------

    public IResult Favorites(HttpContext ctx)
    {
        if (Caller(ctx) is not var (_, u)) return Unauthenticated();
        lock (_gate)
        {
            return Results.Json(_favorites.Where(kv => kv.Key.UserId == u.Id && _freqs.ContainsKey(kv.Value))
                .OrderBy(kv => kv.Key.Slot)
                .Select(kv => FavoriteOf(kv.Key.Slot, _freqs[kv.Value])).ToList());
        }
    }

    private static Favorite FavoriteOf(int slot, Freq f) =>
        new() { Slot = slot, Frequency = new Frequency { Id = f.Id, Khz = f.Khz, Mode = f.Seed.Mode } };

    public sealed record FavoriteBody(string? FrequencyId);

    public async Task<IResult> SetFavorite(HttpContext ctx, int slot)
    {
        if (Caller(ctx) is not var (s, u)) return Unauthenticated();
        if (slot is < 1 or > FavoriteSlots) return Error(400, "INVALID_SLOT", $"slots run 1 to {FavoriteSlots}");
        var body = await Body<FavoriteBody>(ctx);
        if (body?.FrequencyId is null) return BadBody();
        Favorite answer;
        lock (_gate)
        {
            if (!_freqs.TryGetValue(body.FrequencyId, out var f) || !Visible(f, u.Id)) return NotFound("no such frequency");
            _favorites[(u.Id, slot)] = f.Id;
            answer = FavoriteOf(slot, f);
        }
        await FavoritesUpdatedAsync(s, u);
        return Results.Json(answer);
    }

    public async Task<IResult> ClearFavorite(HttpContext ctx, int slot)
    {
        if (Caller(ctx) is not var (s, u)) return Unauthenticated();
        bool removed;
        lock (_gate) removed = _favorites.Remove((u.Id, slot));
        if (removed) await FavoritesUpdatedAsync(s, u);
        return Empty();
    }

    /// <summary>The account's other sessions hear of it; the one that made the change knows.</summary>
    private Task FavoritesUpdatedAsync(Session s, User u) =>
        Hub.PushAsync(c => c.UserId == u.Id && c.SessionId != s.Id, new { type = "favorites.updated" });

    // ---- sockets ----------------------------------------------------------------------------

    /// <summary>A realtime subscription is taken for a frequency the caller may see.</summary>
    public bool MaySubscribe(string userId, string frequencyId)
    {
        lock (_gate) return _freqs.TryGetValue(frequencyId, out var f) && Visible(f, userId);
    }

    /// <summary>The signaling auth frame: null when the media join token is good for this
    /// session and frequency, else why not. <paramref name="suspended"/> when the frequency is.</summary>
    public string? CheckJoin(string? token, string sessionId, string frequencyId, out bool suspended)
    {
        lock (_gate)
        {
            suspended = _freqs.TryGetValue(frequencyId, out var f) && f.Suspension is not null;
            if (token is null || !_joins.TryGetValue(token, out var join)) return "unknown media join token";
            if (join.Expires < DateTimeOffset.UtcNow) return "the media join token has expired";
            if (join.SessionId != sessionId || join.FrequencyId != frequencyId) return "the media join token is for another session or frequency";
            return null;
        }
    }

    public bool IsChannelOf(string frequencyId, string? channelId)
    {
        lock (_gate) return _freqs.TryGetValue(frequencyId, out var f) && f.Seed.Channels.Any(c => c.Id == channelId);
    }
}
