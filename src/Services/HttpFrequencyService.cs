using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using Tuner.Core;
using Tuner.Models;
using Tuner.Services.Api;
using Tuner.Services.Api.Generated;

namespace Tuner.Services;

public sealed class HttpFrequencyService : IFrequencyService, IAsyncDisposable
{
    private readonly FrequencyApiClient _api;
    private readonly RealtimeSocket _realtime;

    /// <summary>
    /// Frequency id of the station the player is tuned to right now. Set by
    /// TuneAsync before the station request; cleared when the tune lands on
    /// empty air, on stop, and when the station asks for an access code.
    /// </summary>
    private string? _tunedFrequencyId;

    /// <summary>
    /// True once the node declares <c>station-live-stages</c>. Legacy nodes leave
    /// this false and every station stays at the Unknown stage.
    /// </summary>
    private bool _hasLiveStages;

    /// <summary>False until the node declares server-owned station identity.</summary>
    private bool _hasStationOnFrequency;

    private bool _hasHlsTickets;

    /// <summary>False until the node declares the batch media-node status read
    /// the reconnect re-seed prefers over the per-frequency detail read.</summary>
    private bool _hasListMediaNodeStatus;

    private bool _hasSessionSeats;
    private bool _hasFavorites;
    private bool _hasAccountDeletion;
    private bool _hasUserDirectoryEvents;
    private bool _hasStreamHealth;
    private bool _hasPrivateStationStats;
    private bool _hasFrequencySuspension;
    private bool _hasBroadcastMembership;

    /// <summary>
    /// Consecutive refreshes a station must report off-air before it leaves the
    /// dial's visible view.
    /// </summary>
    private const int PollsBeforeDrop = 2;

    private bool _audioFault;
    private bool _realtimeFault;
    private System.Threading.Timer? _realtimeGrace;
    private int _rebuilding;

    public NetworkStatus Status
    {
        get => _status;
        private set
        {
            // A service fault relabels an otherwise healthy or connecting state;
            // being offline still wins.
            var shown = HasServiceFault && value is NetworkStatus.Connecting or NetworkStatus.Online
                ? NetworkStatus.Disrupted
                : value;
            _connectionStatus = value;
            if (_status == shown) return;
            _status = shown;
            StatusChanged?.Invoke(this, shown);
        }
    }

    private bool HasServiceFault => _audioFault || _realtimeFault;

    public void ReportServiceFault(bool faulted)
    {
        if (_audioFault == faulted) return;
        _audioFault = faulted;
        HlsAudioPlayer.Log($"service health: audio path {(faulted ? "DISRUPTED" : "recovered")}");
        Status = _connectionStatus;
    }

    /// <summary>
    /// A dropped realtime socket shows as connecting first; only when it is still
    /// down after the grace period does it count as a service fault.
    /// </summary>
    private void OnRealtimeConnectedChanged(bool connected)
    {
        // Every connect or disconnect cancels the pending grace timer, so a socket that comes back
        // within RealtimeGrace never raises the realtime fault.
        _realtimeGrace?.Dispose();
        _realtimeGrace = null;
        if (connected)
        {
            if (_realtimeFault)
            {
                _realtimeFault = false;
                HlsAudioPlayer.Log("service health: realtime recovered");
            }
            Status = NetworkStatus.Online;
            return;
        }

        Status = NetworkStatus.Connecting;
        // One-shot timer (infinite period). Its callback runs on a thread-pool thread, so
        // StatusChanged can be raised off the UI thread.
        _realtimeGrace = new System.Threading.Timer(_ =>
        {
            _realtimeFault = true;
            HlsAudioPlayer.Log($"service health: realtime still down after {ServiceHealthPolicy.RealtimeGrace.TotalSeconds:0}s - DISRUPTED");
            Status = _connectionStatus;
        }, null, ServiceHealthPolicy.RealtimeGrace, Timeout.InfiniteTimeSpan);
    }

    public event EventHandler<NetworkStatus>? StatusChanged;
    public event EventHandler<NowPlayingUpdate>? NowPlayingChanged;
    public event EventHandler? StationsChanged;
    public event EventHandler? ServerDeployed;

    /// <summary>
    /// A new sorted copy of the visible view on every read.
    /// </summary>
    public IReadOnlyList<Station> CurrentStations => _byKhz.Values.OrderBy(s => s.Khz).ToList();

    public event EventHandler<MediaHandle>? MediaHandleChanged;

    public MediaHandle? LastMediaHandle { get; private set; }

    /// <summary>Access token of the current session.</summary>
    public string? AccessToken => _api.AccessToken;

    /// <summary>The API base URL — read by <see cref="HlsAudioPlayer"/> to compose
    /// stream URLs off the same host the REST surface lives on.</summary>
    public Uri BaseAddress => _api.BaseAddress;

    public Task EnsureFreshAccessTokenAsync(CancellationToken ct = default)
        => _api.EnsureFreshAccessTokenAsync(ct);

    /// <summary>
    /// True when the node declares <c>hls-tickets</c>: playback mints a
    /// short-lived listen ticket instead of using the legacy <c>?token=</c>.
    /// </summary>
    public bool HasHlsTickets => _hasHlsTickets;

    /// <summary>True when the node declares <c>session-seats</c>.</summary>
    public bool HasSessionSeats => _hasSessionSeats;

    public bool HasAccountDeletion => _hasAccountDeletion;

    /// <summary>
    /// The node declares <c>favorites</c>: favourites are read from and written
    /// to the account instead of the local presets.
    /// </summary>
    public bool HasFavorites => _hasFavorites;

    /// <summary>True when the node declares <c>stream-health</c>.</summary>
    public bool HasStreamHealth => _hasStreamHealth;

    /// <summary>
    /// Another install has taken this stream (<c>stream.displaced</c>).
    /// Raised on the realtime reader thread.
    /// </summary>
    public event EventHandler? StreamDisplaced;

    /// <summary>
    /// Mints a listen ticket for <paramref name="frequencyId"/> and returns the
    /// playlist URL (refused unless it resolves to the API origin), the ticket's
    /// lifetime in seconds and the stream health the server reported.
    /// </summary>
    public async Task<(string PlayUrl, int ExpiresInSeconds, StreamHealth Health)> MintListenTicketAsync(
        string frequencyId, bool takeover = false, CancellationToken ct = default)
    {
        var ticket = await _api.MintListenTicketAsync(frequencyId, takeover, ct)
                     ?? throw new FrequencyApiException(HttpStatusCode.BadGateway, "NO_TICKET", "Mint returned no ticket.", null);

        var health = ticket.StreamHealth switch
        {
            ListenTicketResponseStreamHealth.Live => StreamHealth.Live,
            ListenTicketResponseStreamHealth.Stalled => StreamHealth.Stalled,
            _ => StreamHealth.Unknown,
        };

        // The playlist is used only when it resolves to the API origin; otherwise the mint is
        // treated as a failure.
        if (!OriginPinning.TryResolve(_api.BaseAddress, ticket.PlaylistUrl, out var playlist, out var why))
        {
            HlsAudioPlayer.Log($"listen: REFUSED playlistUrl off the control-plane origin — {why}");
            throw new FrequencyApiException(HttpStatusCode.BadGateway, "PLAYLIST_OFF_ORIGIN",
                "The mint answered a playlist URL that does not resolve to the control-plane origin.", null);
        }

        return (playlist.ToString(), ticket.ExpiresInSeconds, health);
    }

    public Task ReleaseListenTicketAsync(string frequencyId, CancellationToken ct = default)
        => _api.ReleaseListenTicketAsync(frequencyId, ct);

    private readonly ConcurrentDictionary<int, Station> _byKhz = new();
    /// <summary>
    /// Covers every known station, visible or not, so realtime events for hidden stations still
    /// resolve.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _khzByFrequencyId = new();
    /// <summary>
    /// Default channel id per frequency id.
    /// </summary>
    private readonly Dictionary<string, string> _defaultChannelByFreq = new();
    private NetworkStatus _status = NetworkStatus.Connecting;

    /// <summary>
    /// Debounce for directory rebuilds asked for by realtime events and by a
    /// reconnect. Each nudge restarts the timer, so a burst collapses into one
    /// rebuild. <c>AutoReset=false</c> keeps it a one-shot per burst.
    /// </summary>
    private readonly System.Timers.Timer _directoryNudge = new(750) { AutoReset = false };

    /// <summary>
    /// Periodic directory rebuild behind the realtime events; started by the
    /// first directory load, every 5 minutes when the node pushes directory
    /// events, every minute otherwise.
    /// </summary>
    private readonly System.Timers.Timer _directorySweep = new(TimeSpan.FromMinutes(5).TotalMilliseconds);

    /// <summary>
    /// Consecutive off-air polls per kHz; an entry is removed as soon as the station reports any
    /// other stage.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _missedTransmitPolls = new();

    /// <summary>
    /// Every known station, visible or not (<c>_byKhz</c> is the filtered
    /// VISIBLE view). Always in step with <see cref="_khzByFrequencyId"/>.
    /// </summary>
    private readonly ConcurrentDictionary<int, Station> _allByKhz = new();

    private NetworkStatus _connectionStatus = NetworkStatus.Connecting;

    public HttpFrequencyService(FrequencyApiClient api)
    {
        _api = api;
        _realtime = new RealtimeSocket(api.BaseAddress, () => _api.AccessToken, _api.RefreshAsync);
        _realtime.EventReceived += OnRealtimeEvent;
        _realtime.ConnectedChanged += (_, connected) => OnRealtimeConnectedChanged(connected);
        _realtime.SessionTerminated += (_, end) => SessionTerminated?.Invoke(this, end);
        // Anything that changed server-side while the socket was down is
        // otherwise lost: re-seed the tuned station, refresh favourites and
        // rebuild the directory.
        _realtime.Reconnected += (_, _) =>
        {
            _ = ReseedAfterReconnectAsync();
            if (_hasFavorites) FavoritesChanged?.Invoke(this, EventArgs.Empty);
            NudgeDirectory("realtime reconnected");
        };
        // Both timers raise Elapsed on a thread-pool thread.
        _directoryNudge.Elapsed += (_, _) => _ = RebuildDirectoryAsync();
        _directorySweep.Elapsed += (_, _) => _ = RebuildDirectoryAsync();
    }

    /// <summary>
    /// The directory we have may no longer be the truth. Rebuild it shortly —
    /// debounced, so a burst of nudges costs one rebuild.
    /// </summary>
    private void NudgeDirectory(string why)
    {
        HlsAudioPlayer.Log($"directory nudge: {why}");
        // Stop then Start restarts the 750 ms window, so only the last nudge in a burst fires.
        _directoryNudge.Stop();
        _directoryNudge.Start();
    }

    /// <summary>
    /// Rebuild the directory off the realtime thread and raise <see cref="StationsChanged"/>
    /// only when the visible set actually changed. A rebuild already running
    /// makes this one a no-op; a failed rebuild changes nothing.
    /// </summary>
    private async Task RebuildDirectoryAsync()
    {
        // A rebuild requested while one is running is dropped, not queued; the next nudge or sweep
        // picks up anything missed.
        if (Interlocked.Exchange(ref _rebuilding, 1) == 1) return;
        try
        {
            var before = _byKhz.Keys.ToHashSet();
            await GetStationsAsync();
            // Only the set of visible kHz keys is compared, so detail changes on an unchanged set
            // do not raise StationsChanged from here.
            if (before.SetEquals(_byKhz.Keys)) return;
            HlsAudioPlayer.Log($"directory rebuilt: {before.Count} -> {_byKhz.Count} stations");
            StationsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"directory rebuild failed: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _rebuilding, 0);
        }
    }

    /// <summary>
    /// The session was terminated server-side; the app should drop its
    /// session back to sign-in.
    /// </summary>
    public event EventHandler<SessionEnd>? SessionTerminated;

    /// <summary>
    /// Voluntary sign-out: forget the in-memory session without telling the
    /// server.
    /// </summary>
    public void DropSession() => _api.DropSession();

    public async Task<IReadOnlyList<Station>> GetStationsAsync(CancellationToken ct = default)
    {
        // Every load shows Connecting until it ends in Online or, on any exception, Offline before
        // rethrowing.
        Status = NetworkStatus.Connecting;
        try
        {
            await LoadBandPlanAsync(ct);

            var health = await _api.GetHealthAsync(ct);
            // Capabilities are re-read on every load; a null health answer turns every one of them
            // off.
            _hasLiveStages = health?.Capabilities.Contains("station-live-stages") ?? false;
            _hasStationOnFrequency = health?.Capabilities.Contains("station-on-frequency") ?? false;
            _hasHlsTickets = health?.Capabilities.Contains("hls-tickets") ?? false;
            _hasListMediaNodeStatus = health?.Capabilities.Contains("list-media-node-status") ?? false;
            _hasSessionSeats = health?.Capabilities.Contains("session-seats") ?? false;
            _hasFavorites = health?.Capabilities.Contains("favorites") ?? false;
            _hasUserDirectoryEvents = health?.Capabilities.Contains("user-directory-events") ?? false;
            _hasAccountDeletion = health?.Capabilities.Contains("account-deletion") ?? false;
            _hasStreamHealth = health?.Capabilities.Contains("stream-health") ?? false;
            _hasPrivateStationStats = health?.Capabilities.Contains("private-station-stats") ?? false;
            _hasFrequencySuspension = health?.Capabilities.Contains("frequency-suspension") ?? false;

            // Without directory events the sweep is the only way to notice
            // membership changes, so it runs more often.
            if (!_directorySweep.Enabled)
            {
                _directorySweep.Interval = TimeSpan.FromMinutes(_hasUserDirectoryEvents ? 5 : 1).TotalMilliseconds;
                _directorySweep.Start();
            }

            HlsAudioPlayer.Log(
                $"service {health?.Version ?? "unknown"}: playback auth = {(_hasHlsTickets ? "connect ticket (hls-tickets)" : "legacy ?token=")}");

            var publicFrequencies = await _api.GetPublicFrequenciesAsync(ct) ?? new List<PublicFrequency>();
            var mine = await _api.GetMyFrequenciesAsync(ct) ?? new List<MyFrequency>();
            _hasBroadcastMembership = mine.Any(f => f.Mode == FrequencyMode.Broadcast);

            var visiblePublic = publicFrequencies
                .Where(p => !SecretStationPolicy.HiddenFromDial(p.PubliclyListable, p.IsMember));
            Dictionary<string, IFrequencyLike> byId = new();
            foreach (var frequency in visiblePublic.Cast<IFrequencyLike>().Concat(mine))
            {
                // A station on both feeds collapses to one entry; the member
                // record comes later and wins.
                if (frequency.Mode != FrequencyMode.Broadcast) continue;
                byId[frequency.Id] = frequency;
            }

            // FULL map first — the poll/realtime handlers must see off-air
            // stations too.
            _allByKhz.Clear();
            _khzByFrequencyId.Clear();
            _missedTransmitPolls.Clear();
            var index = 0;
            // Indexes are handed out in kHz order, so fallback colours follow dial order.
            foreach (var f in byId.Values.OrderBy(f => f.Khz))
            {
                var station = ToStation(f, index++);
                _allByKhz[station.Khz] = station;
                _khzByFrequencyId[f.Id] = station.Khz;
            }

            // Listener counts and live stages now; realtime pushes keep them current.
            await ApplyLiveStateAsync(initial: true, ct);

            RebuildVisibleStations();

            _realtime.Start();
            // Subscribes to every known frequency, hidden ones included, so realtime events still
            // resolve for them.
            foreach (var frequencyId in _khzByFrequencyId.Keys) await _realtime.SubscribeAsync(frequencyId);

            Status = NetworkStatus.Online;
            return _byKhz.Values.OrderBy(s => s.Khz).ToList();
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"stations load failed: {ex.GetType().Name} {ex.Message}");
            Status = NetworkStatus.Offline;
            throw;
        }
    }

    /// <summary>Server's declared band plan, fetched once per session from the platform config.</summary>
    public Tuner.Core.BandPlan? ServerBandPlan { get; private set; }

    private async Task LoadBandPlanAsync(CancellationToken ct)
    {
        // Once a band plan has loaded it is kept for the life of the service; a null config or a
        // failure leaves it null and the next load tries again.
        if (ServerBandPlan is not null) return;

        try
        {
            var band = (await _api.GetPlatformConfigAsync(ct))?.Bands.Broadcast;
            if (band is null) return;

            ServerBandPlan = Tuner.Core.BandPlan.FromServer(
                band.MinKhz, band.MaxKhz,
                band.GridStepKhz,
                band.DialResolutionKhz,
                band.AllocationWindowMinKhz, band.AllocationWindowMaxKhz,
                band.Circular);
        }
        catch
        {
            // Network/parse failure → keep ServerBandPlan null; the next load retries.
        }
    }

    private Station ToStation(IFrequencyLike f, int index)
    {
        var color = !string.IsNullOrWhiteSpace(f.Station?.BrandColor)
            ? f.Station.BrandColor
            : Palette[index % Palette.Length];

        return new Station
        {
            Khz = f.Khz,
            FrequencyId = f.Id,
            OrganizationId = f.OrganizationId,
            Label = f.Label,
            Name = string.IsNullOrWhiteSpace(f.Station?.Name) ? f.Name : f.Station.Name,
            Call = f.Station?.StationCallsign ?? "",
            Color = color,
            Format = f.Station?.Format == Api.Generated.StationFormat.Talk
                ? Tuner.Models.StationFormat.Talk
                : Tuner.Models.StationFormat.Music,
            NowPlayingTag = FormatNowPlaying(f.Station) ?? f.Station?.Tagline ?? "",
            BrandPalette = new[] { color, Palette[(index + 3) % Palette.Length], Palette[(index + 6) % Palette.Length] },
            PubliclyListable = f.PubliclyListable,
            LogoVersion = f.Station?.LogoVersion ?? 0,
            HasLogo = f.Station?.HasLogo ?? false,
            LogoUrl = LogoUrlFor(f),
            Suspension = StationSuspensionPresentation.FromWire(f.Suspension, _hasFrequencySuspension),
        };
    }

    /// <summary>
    /// Station art: the frequency-owned logo when the node declares
    /// <c>station-on-frequency</c>, the organization logo otherwise. Null when
    /// the station has no logo.
    /// </summary>
    private string? LogoUrlFor(IFrequencyLike f)
    {
        var station = f.Station;
        if (station is null || !station.HasLogo) return null;
        // Frequency-owned logo when the node declares station-on-frequency; otherwise the
        // organisation logo, or none without an organisation.
        if (_hasStationOnFrequency) return _api.LogoUrl(f.Id, station.LogoVersion);
        var org = f.OrganizationId;
        return org is null ? null : _api.OrgLogoUrl(org, station.LogoVersion);
    }

    private static string? FormatNowPlaying(FrequencyStation? station)
    {
        var nowPlaying = station?.NowPlaying;
        if (nowPlaying is null) return null;
        if (!string.IsNullOrWhiteSpace(nowPlaying.TrackTitle))
        {
            return string.IsNullOrWhiteSpace(nowPlaying.TrackArtist)
                ? nowPlaying.TrackTitle
                : $"{nowPlaying.TrackTitle} — {nowPlaying.TrackArtist}";
        }

        return string.IsNullOrWhiteSpace(nowPlaying.Text) ? null : nowPlaying.Text;
    }

    public async Task<bool> RefreshStationStatsAsync(CancellationToken ct = default)
    {
        var live = await ApplyLiveStateAsync(initial: false, ct);
        // A failed stats read leaves the visible set untouched and reports no change.
        if (!live.CheckpointOk) return false;
        var before = _byKhz.Keys.ToHashSet();
        RebuildVisibleStations();
        if (!before.SetEquals(_byKhz.Keys))
        {
            // Off-air transitions change the dial's visible set too.
            StationsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        // A listener count change alone does not count as a change; only a stage change or a
        // change in the visible set does.
        return live.Changed;
    }

    /// <summary>
    /// Refreshes the per-station live state from the public station stats and,
    /// when the policy allows, the member stats for stations the public rows
    /// don't cover. A failed member read keeps the public answer.
    /// </summary>
    private async Task<(bool CheckpointOk, bool Changed)> ApplyLiveStateAsync(bool initial, CancellationToken ct)
    {
        PublicStationStats? stats;
        try
        {
            stats = await _api.GetStationStatsAsync(ct);
        }
        catch (Exception ex) when (ex is FrequencyApiException or HttpRequestException or TaskCanceledException)
        {
            return (false, false);
        }

        if (stats?.Stations is null) return (false, false);

        var rows = stats.Stations.AsEnumerable();
        if (SecretStationPolicy.PollMemberStats(_hasPrivateStationStats, _hasBroadcastMembership))
        {
            try
            {
                var memberRows = (await _api.GetMyStationStatsAsync(ct))?.Stations;
                if (memberRows is not null)
                {
                    // Member rows only fill kHz values the public rows lack; a public row for the
                    // same kHz always wins.
                    var covered = stats.Stations.Select(s => s.Khz).ToHashSet();
                    rows = rows.Concat(memberRows.Where(r => !covered.Contains(r.Khz)));
                }
            }
            catch (Exception ex) when (ex is FrequencyApiException or HttpRequestException or TaskCanceledException)
            {
                // The member surface is additive; losing it must not fail the refresh.
            }
        }

        var changed = false;
        foreach (var row in rows)
        {
            // Rows for kHz values not in the full map are ignored.
            if (!_allByKhz.TryGetValue(row.Khz, out var station)) continue;
            station.ListenerCount = row.ListenerCount;
            var stage = MapLiveStage(row.LiveState);
            if (stage != station.LiveState) { station.LiveState = stage; changed = true; }
            // Any stage other than OffAir resets the count. On the initial pass an off-air station
            // starts at PollsBeforeDrop so it is hidden straight away; later polls add one per
            // consecutive off-air read. Stations with no row this poll keep their count unchanged.
            if (station.LiveState != Tuner.Models.StationLiveStage.OffAir) _missedTransmitPolls.TryRemove(row.Khz, out _);
            else if (initial) _missedTransmitPolls[row.Khz] = PollsBeforeDrop;
            else _missedTransmitPolls[row.Khz] = _missedTransmitPolls.GetValueOrDefault(row.Khz) + 1;
        }

        return (true, changed);
    }

    /// <summary>
    /// Wire stage → the UI's vocabulary. A server that doesn't declare the
    /// capability leaves every station at Unknown, and a stage our decoder
    /// doesn't name stays Unknown too.
    /// </summary>
    private Tuner.Models.StationLiveStage MapLiveStage(Api.Generated.StationLiveStage wire) =>
        !_hasLiveStages ? Tuner.Models.StationLiveStage.Unknown : wire switch
        {
            Api.Generated.StationLiveStage.Live => Tuner.Models.StationLiveStage.Live,
            Api.Generated.StationLiveStage.Dead_air => Tuner.Models.StationLiveStage.DeadAir,
            Api.Generated.StationLiveStage.Interrupted => Tuner.Models.StationLiveStage.Interrupted,
            Api.Generated.StationLiveStage.Off_air => Tuner.Models.StationLiveStage.OffAir,
            _ => Tuner.Models.StationLiveStage.Unknown,
        };

    /// <summary>
    /// Recomputes the dial's VISIBLE view of <see cref="_allByKhz"/>: a station
    /// that has been off-air for <see cref="PollsBeforeDrop"/> polls is hidden,
    /// except the station this device is tuned to, which always stays.
    /// </summary>
    private void RebuildVisibleStations()
    {
        _byKhz.Clear();
        foreach (var (khz, station) in _allByKhz)
        {
            var isTuned = station.FrequencyId is not null && station.FrequencyId == _tunedFrequencyId;
            // A station is hidden only when the node declares live stages and it has missed at
            // least PollsBeforeDrop polls; the tuned station is always kept. Example: off-air at
            // the initial load sets its count to 2 and hides it at once; a station live at load
            // then off-air goes 1 (still shown), then 2 (hidden).
            var hidden = _hasLiveStages && _missedTransmitPolls.GetValueOrDefault(khz) >= PollsBeforeDrop;
            if (isTuned || !hidden)
                _byKhz[khz] = station;
        }
    }

    public async Task TuneAsync(int khz, TuneIntent intent = TuneIntent.Automatic, CancellationToken ct = default)
    {
        if (!_allByKhz.TryGetValue(khz, out var station) || station.FrequencyId is null)
        {
            // Nothing broadcasting on this number: stay on static. An automatic
            // tick over already-empty air stays silent in the log.
            if (intent == TuneIntent.Deliberate || _tunedFrequencyId != null)
                HlsAudioPlayer.Log($"tune khz={khz}: no station on that frequency — staying on static");
            // Clears the handle without raising MediaHandleChanged.
            _tunedFrequencyId = null;
            LastMediaHandle = null;
            return;
        }
        var freqId = station.FrequencyId;

        var previousTuned = _tunedFrequencyId;
        // Set before any await so that a later TuneAsync, StopAsync or empty-air tune overwrites
        // it; the check after the tune call relies on this to drop a handle that resolved too
        // late.
        _tunedFrequencyId = freqId;

        try
        {
            // Not a member yet: join by number first.
            var role = (await _api.GetFrequencyAsync(freqId, ct))?.MyRole;
            if (role is null)
            {
                await _api.TuneByNumberAsync(khz, null, ct);
            }

            await _realtime.SubscribeAsync(freqId);
            var tune = await _api.TuneAsync(freqId, ct);
            // A null tune answer returns with _tunedFrequencyId still pointing at this station and
            // no new handle.
            if (tune is null) return;
            // Another tune (or a stop) superseded this one while it was in flight.
            if (_tunedFrequencyId != freqId)
            {
                HlsAudioPlayer.Log(
                    $"tune khz={khz}: stale by the time it resolved (now {(_tunedFrequencyId == null ? "empty air" : "another station")}) — dropping the handle");
                return;
            }
            var handle = new MediaHandle
            {
                Khz = khz,
                FrequencyId = freqId,
                HlsUrl = new Uri(_api.BaseAddress, $"/listen/{freqId}/live.m3u8").ToString(),
                MediaNodeStatus = tune.MediaNodeStatus.ToWire(),
                Deliberate = intent == TuneIntent.Deliberate,
            };
            LastMediaHandle = handle;
            MediaHandleChanged?.Invoke(this, handle);
            // Only on a change of station; a re-tune of the same station (media node edge,
            // reconnect) keeps the current label.
            if (previousTuned != freqId)
            {
                // Pre-fill the now-playing label from the default channel; live
                // events keep it fresh afterwards.
                _ = RefreshChannelNowPlayingAsync(freqId, khz);
            }
        }
        catch (FrequencyApiException ex)
        {
            HlsAudioPlayer.Log($"tune refused khz={khz} status={(int)ex.Status} code={ex.Code}");
            // Secret station — we did NOT actually tune to anything.
            if (ex.Code == "ACCESS_CODE_REQUIRED")
            {
                _tunedFrequencyId = null;
            }
        }
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        // Local only: no server call is made and MediaHandleChanged is not raised.
        _tunedFrequencyId = null;
        LastMediaHandle = null;
        return Task.CompletedTask;
    }

    public async Task<SecretProbe> ProbeByNumberAsync(int khz, CancellationToken ct = default)
    {
        HlsAudioPlayer.Log($"tune-by-number khz={khz}: probing");
        // Known station: plain tune. Only when that doesn't land does the
        // number get probed on the server.
        if (_allByKhz.TryGetValue(khz, out var known) && known.FrequencyId is not null)
        {
            if (_tunedFrequencyId == known.FrequencyId)
            {
                HlsAudioPlayer.Log($"tune-by-number khz={khz}: already tuned to this known station; no probe needed");
                return SecretProbe.None;
            }

            await TuneAsync(khz, TuneIntent.Deliberate, ct);
            // TuneAsync clears _tunedFrequencyId when the station asks for an access code, so a
            // miss here falls through to the server probe.
            if (_tunedFrequencyId == known.FrequencyId)
            {
                HlsAudioPlayer.Log($"tune-by-number khz={khz}: known station tuned directly; not a secret");
                return SecretProbe.None;
            }
        }

        try
        {
            var frequency = await _api.TuneByNumberAsync(khz, null, ct);
            if (frequency is null) return SecretProbe.None;
            if (frequency.Mode != FrequencyMode.Broadcast)
            {
                HlsAudioPlayer.Log($"tune-by-number khz={khz}: joined a non-broadcast frequency; nothing to play");
                return SecretProbe.None;
            }
            HlsAudioPlayer.Log($"tune-by-number khz={khz}: joined an unlisted station");
            // Reloads the directory first so the newly joined station is in the full map before it
            // is tuned.
            await RefreshAndTuneAsync(khz, ct);
            return SecretProbe.None;
        }
        catch (FrequencyApiException ex)
        {
            // Only CodeNeeded asks the caller for a code; every other outcome, including a ban,
            // reports None.
            switch (SecretStationPolicy.Classify(ex.Status, ex.Code))
            {
                case TuneByNumberOutcome.CodeNeeded:
                    HlsAudioPlayer.Log($"tune-by-number khz={khz}: a station is here and it wants a code");
                    return SecretProbe.CodeRequired;
                case TuneByNumberOutcome.EmptyAir:
                    HlsAudioPlayer.Log($"tune-by-number khz={khz}: the server says nothing is at this number");
                    return SecretProbe.None;
                case TuneByNumberOutcome.Banned:
                    HlsAudioPlayer.Log($"tune-by-number khz={khz}: banned from this frequency");
                    return SecretProbe.None;
                default:
                    HlsAudioPlayer.Log($"tune-by-number khz={khz} refused: {(int)ex.Status} {ex.Code}");
                    return SecretProbe.None;
            }
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"tune-by-number khz={khz} failed: {ex.Message}");
            return SecretProbe.None;
        }
    }

    public async Task<SecretJoin> JoinWithCodeAsync(int khz, string accessCode, CancellationToken ct = default)
    {
        try
        {
            var frequency = await _api.TuneByNumberAsync(khz, accessCode, ct);
            // A null answer or a frequency that is not a broadcast station both count as a failed
            // join.
            if (frequency is null || frequency.Mode != FrequencyMode.Broadcast)
            {
                return SecretJoin.Failed;
            }
            HlsAudioPlayer.Log($"secret station khz={khz}: code accepted, joined");
            await RefreshAndTuneAsync(khz, ct);
            return SecretJoin.Joined;
        }
        catch (FrequencyApiException ex)
        {
            switch (SecretStationPolicy.Classify(ex.Status, ex.Code))
            {
                // Asking for a code after one was supplied means the supplied code was refused.
                case TuneByNumberOutcome.CodeNeeded:
                    HlsAudioPlayer.Log($"secret station khz={khz}: code refused");
                    return SecretJoin.WrongCode;
                case TuneByNumberOutcome.Banned:
                    HlsAudioPlayer.Log($"secret station khz={khz}: banned — closing the prompt");
                    return SecretJoin.Banned;
                default:
                    HlsAudioPlayer.Log(
                        $"secret join khz={khz} refused: {(int)ex.Status} {ex.Code}");
                    return SecretJoin.Failed;
            }
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"secret join khz={khz} failed: {ex.Message}");
            return SecretJoin.Failed;
        }
    }

    public event EventHandler? FavoritesChanged;

    /// <summary>The account's favourite slots, or null when the node doesn't
    /// declare <c>favorites</c> or the read fails.</summary>
    public async Task<IReadOnlyList<FavoriteSlotInfo>?> GetFavoritesAsync(CancellationToken ct = default)
    {
        if (!_hasFavorites) return null;
        try
        {
            var rows = await _api.GetFavoritesAsync(ct);
            if (rows is null) return null;
            return rows
                .Select(r => new FavoriteSlotInfo(r.Slot, r.Frequency.Id, r.Frequency.Khz,
                    r.Frequency.Mode == FrequencyMode.Broadcast))
                .ToList();
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"favorites fetch failed: {ex.Message}");
            return null;
        }
    }

    public async Task<bool> SaveFavoriteAsync(int slot, string frequencyId, CancellationToken ct = default)
    {
        if (!_hasFavorites) return false;
        try
        {
            await _api.SetFavoriteAsync(slot, frequencyId, ct);
            return true;
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"favorite save slot={slot} failed: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> ClearFavoriteAsync(int slot, CancellationToken ct = default)
    {
        if (!_hasFavorites) return false;
        try
        {
            await _api.DeleteFavoriteAsync(slot, ct);
            return true;
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"favorite clear slot={slot} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Moves a local preset to the account: resolves the number, then
    /// stores the frequency in the slot.</summary>
    public async Task<bool> MigrateLocalPresetAsync(int slot, int khz, CancellationToken ct = default)
    {
        if (!_hasFavorites) return false;
        try
        {
            // The number is resolved through the same join-by-number call TuneAsync uses for
            // non-members.
            var frequency = await _api.TuneByNumberAsync(khz, null, ct);
            if (frequency is null) return false;
            await _api.SetFavoriteAsync(slot, frequency.Id, ct);
            HlsAudioPlayer.Log($"favorites migration: slot {slot} = {khz} kHz moved to the account");
            return true;
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"favorites migration: slot {slot} ({khz} kHz) skipped: {ex.Message}");
            return false;
        }
    }

    private async Task RefreshAndTuneAsync(int khz, CancellationToken ct)
    {
        await GetStationsAsync(ct);
        // Raised unconditionally, unlike the rebuild path, because a station was just joined.
        StationsChanged?.Invoke(this, EventArgs.Empty);
        await TuneAsync(khz, TuneIntent.Deliberate, ct);
    }

    /// <summary>
    /// Tunes <paramref name="frequencyId"/> and, when its media node is running
    /// or starting, returns a ticket with the node address, the token and the
    /// frequency's default channel. Null otherwise.
    /// </summary>
    public async Task<PresenceTicket?> AcquirePresenceAsync(string frequencyId, CancellationToken ct = default)
    {
        try
        {
            // Calls the API directly, so _tunedFrequencyId and LastMediaHandle are left as they
            // are.
            var tune = await _api.TuneAsync(frequencyId, ct);
            if (tune is null || tune.MediaNodeStatus.ToWire() is not ("running" or "starting")) return null;
            var channelId = await ResolveDefaultChannelAsync(frequencyId, ct);
            if (channelId is null) return null;
            return new PresenceTicket(tune.MediaNodeAddress, tune.Token, channelId);
        }
        catch (FrequencyApiException)
        {
            // Unauthenticated, malformed, or refused: no presence.
            return null;
        }
    }

    private async Task RefreshChannelNowPlayingAsync(string frequencyId, int khz)
    {
        string tag;
        try
        {
            var channels = await _api.GetChannelsAsync(frequencyId);
            // The channel flagged as default, or the first channel when none is flagged.
            var def = channels?.FirstOrDefault(c => c.IsDefault) ?? channels?.FirstOrDefault();
            if (def is null) return;
            _defaultChannelByFreq[frequencyId] = def.Id;
            tag = def.NowPlayingTag ?? "";
        }
        catch (FrequencyApiException)
        {
            // A failed channel read only skips the pre-fill.
            return;
        }

        // Raised even when the tag is empty, so a previous label is cleared.
        NowPlayingChanged?.Invoke(this, new NowPlayingUpdate { Khz = khz, NowPlayingTag = tag });
    }

    private async Task<string?> ResolveDefaultChannelAsync(string frequencyId, CancellationToken ct)
    {
        // The default channel is cached per frequency for the life of the service; only
        // RefreshChannelNowPlayingAsync overwrites an entry.
        if (_defaultChannelByFreq.TryGetValue(frequencyId, out var cached))
            return cached;
        var channels = await _api.GetChannelsAsync(frequencyId, ct);
        var def = channels?.FirstOrDefault(c => c.IsDefault) ?? channels?.FirstOrDefault();
        if (def is null) return null;
        _defaultChannelByFreq[frequencyId] = def.Id;
        return def.Id;
    }

    private void OnRealtimeEvent(object? sender, RealtimeEvent e)
    {
        switch (e.Type)
        {
            case "roster.update":
            {
                if (e.FrequencyId is null || !_khzByFrequencyId.TryGetValue(e.FrequencyId, out var khz)) return;
                // A null tag marks a listener-count-only update; now-playing updates below always
                // send a string.
                NowPlayingChanged?.Invoke(this, new NowPlayingUpdate
                {
                    Khz = khz,
                    NowPlayingTag = null,
                    ListenerCount = e.ListenerCount,
                });
                return;
            }
            case "channel.updated":
            {
                // Only the tuned station's channel is re-read.
                if (e.FrequencyId is null || e.FrequencyId != _tunedFrequencyId ||
                    !_khzByFrequencyId.TryGetValue(e.FrequencyId, out var khz)) return;
                _ = RefreshChannelNowPlayingAsync(e.FrequencyId, khz);
                return;
            }
            case "station.nowPlaying":
            {
                if (e.FrequencyId is null || !_khzByFrequencyId.TryGetValue(e.FrequencyId, out var khz)) return;
                if (!_allByKhz.TryGetValue(khz, out var station)) return;
                var nowPlaying = e.NowPlaying;
                string? tag = null;
                if (nowPlaying is not null)
                {
                    // Same formatting as FormatNowPlaying; the two must stay in step.
                    if (!string.IsNullOrWhiteSpace(nowPlaying.TrackTitle))
                        tag = string.IsNullOrWhiteSpace(nowPlaying.TrackArtist)
                            ? nowPlaying.TrackTitle
                            : $"{nowPlaying.TrackTitle} — {nowPlaying.TrackArtist}";
                    else if (!string.IsNullOrWhiteSpace(nowPlaying.Text))
                        tag = nowPlaying.Text;
                }
                // Written to the full map, so hidden stations keep a current tag too.
                station.NowPlayingTag = tag ?? "";
                NowPlayingChanged?.Invoke(this, new NowPlayingUpdate { Khz = khz, NowPlayingTag = tag ?? "" });
                return;
            }
            case "system.clientVersion":
                ServerDeployed?.Invoke(this, EventArgs.Empty);
                return;
            case "mediaNode.status":
            {
                // The tuned station's media node came (back) up: re-tune to pick it up.
                if (e.FrequencyId is null || e.FrequencyId != _tunedFrequencyId ||
                    e.Status is not ("running" or "starting") ||
                    !_khzByFrequencyId.TryGetValue(e.FrequencyId, out var khz)) return;
                // Fire-and-forget on the realtime reader thread.
                _ = TuneAsync(khz, TuneIntent.Automatic);
                return;
            }
            case "favorites.updated":
                FavoritesChanged?.Invoke(this, EventArgs.Empty);
                return;
            case "membership.updated":
            {
                var id = e.FrequencyId;
                // Only a frequency not yet known triggers a rebuild.
                if (string.IsNullOrEmpty(id) || _khzByFrequencyId.ContainsKey(id)) return;
                NudgeDirectory($"gained frequency {id}");
                return;
            }
            case "frequency.deleted":
            {
                var id = e.FrequencyId;
                if (string.IsNullOrEmpty(id) || !_khzByFrequencyId.ContainsKey(id)) return;
                NudgeDirectory($"frequency {id} deleted");
                return;
            }
            case "frequency.suspended":
            {
                var id = e.FrequencyId;
                if (string.IsNullOrEmpty(id) || !_khzByFrequencyId.TryGetValue(id, out var khz) ||
                    !_allByKhz.TryGetValue(khz, out var station)) return;
                // A provisional suspension from the event fields; the nudged rebuild replaces it
                // with the server's full record.
                station.Suspension = new StationSuspension(
                    StationSuspensionPresentation.ClassFromWire(e.SuspensionClass),
                    null,
                    e.Reinstatable ?? false,
                    null);
                HlsAudioPlayer.Log($"realtime: frequency.suspended ({e.SuspensionClass ?? "class not stated"})" +
                                   $" — {station.Name} is off the air by platform action");
                NudgeDirectory($"frequency {id} suspended");
                return;
            }
            case "frequency.reinstated":
            {
                var id = e.FrequencyId;
                if (string.IsNullOrEmpty(id) || !_khzByFrequencyId.ContainsKey(id)) return;
                HlsAudioPlayer.Log($"realtime: frequency.reinstated — {id} is back on the air");
                NudgeDirectory($"frequency {id} reinstated");
                return;
            }
            case "stream.displaced":
                HlsAudioPlayer.Log("realtime: stream.displaced — another install took the stream");
                StreamDisplaced?.Invoke(this, EventArgs.Empty);
                return;
        }
    }

    /// <summary>
    /// After a realtime reconnect: if the tuned station's media node is running
    /// or starting, re-tune so an edge missed while the socket was down is caught.
    /// </summary>
    private async Task ReseedAfterReconnectAsync()
    {
        // Captured once so a tune or stop during the awaits below cannot change which station is
        // checked.
        var tunedId = _tunedFrequencyId;
        if (tunedId is null) return;

        try
        {
            string? status;
            // One list read when the node supports it, otherwise the per-frequency detail read.
            if (_hasListMediaNodeStatus)
            {
                var mine = await _api.GetMyFrequenciesAsync();
                status = mine?.FirstOrDefault(f => f.Id == tunedId)?.MediaNodeStatus.ToWire();
            }
            else
            {
                var detail = await _api.GetFrequencyAsync(tunedId);
                status = detail?.MediaNodeStatus.ToWire();
            }

            // A tune or stop during the read has the last word.
            if (status is "running" or "starting" && _tunedFrequencyId == tunedId && _khzByFrequencyId.TryGetValue(tunedId, out var khz))
            {
                HlsAudioPlayer.Log($"realtime reconnect: tuned station is {status} — re-tuning to catch the missed edge");
                await TuneAsync(khz, TuneIntent.Automatic);
            }
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"realtime reconnect: re-seed failed: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Timers are stopped before the socket is disposed so no rebuild starts during teardown;
        // the API client goes last because the socket was handed its token and refresh delegates.
        _directoryNudge.Stop();
        _directoryNudge.Dispose();
        _directorySweep.Stop();
        _directorySweep.Dispose();
        _realtimeGrace?.Dispose();
        _realtimeGrace = null;
        await _realtime.DisposeAsync();
        _api.Dispose();
    }

    private static readonly string[] Palette =
    {
        "#e8a13c", "#4cc9f0", "#ff5a5f", "#9b5de5", "#3a86ff",
        "#2ec4b6", "#f15bb5", "#ffd166", "#8ac926", "#ff924c",
    };

    public sealed class MediaHandle
    {
        public required int Khz { get; init; }
        public required string FrequencyId { get; init; }
        public required string HlsUrl { get; init; }
        public required string MediaNodeStatus { get; init; }
        public bool Deliberate { get; init; }
    }
}
