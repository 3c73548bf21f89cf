using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;

using Tuner.Services.Api;

namespace Tuner.Services;

/// <summary>
/// Plays a station's HLS stream through the native adaptive media engine, which
/// retries failed segment downloads and keeps playback at the live edge on its
/// own. MediaPlayer's PlaybackStateChanged and MediaFailed stand in for the HTML
/// audio element's events.
///
/// Listen tickets. When the node offers the listen-ticket lane, a session mints
/// a ticket for the station and opens the ticket's URL; otherwise the stream URL
/// is opened and every download carries the current access token. A refused mint
/// is classified by its status and code: a conflict with another install either
/// waits for the holder's lease to lapse or, on a deliberate tune, takes the
/// stream over; a suspended frequency or an ended session stops playback; and
/// anything else is retried after a delay that honours the server's Retry-After.
/// </summary>
public sealed class HlsAudioPlayer : IDisposable
{
    /// <summary>
    /// Shown as the line-4 readout when another install holds the station, so
    /// the listener knows where the tuner went rather than that it broke.
    /// </summary>
    public const string DisplacedReadout = "PLAYING ELSEWHERE";

    /// <summary>Shown while the station is still on the air but its stream has
    /// stopped carrying segments — between operator sessions, or the encoder
    /// is down. Not an error: the station is still there, it has stopped.</summary>
    public const string StalledReadout = "TECHNICAL DIFFICULTIES";

    /// <summary>
    /// Shown while the static carrier plays after the frequency has been
    /// suspended — off the air by the platform, not stopped. The station exists
    /// and may come back, so this is the same kind of readout as
    /// <see cref="StalledReadout"/>, not an error.
    /// </summary>
    public const string SuspendedReadout = "OFF AIR";

    public AudioState State { get; private set; } = AudioState.Static;
    public event EventHandler<AudioState>? StateChanged;

    /// <summary>Codec and sample rate of the active stream — "AAC 48kHz".</summary>
    public string Quality { get; private set; } = "";
    public event EventHandler<string>? QualityChanged;

    /// <summary>
    /// The node's last reading of the stream, published only when it changes.
    /// It is shown only when <see cref="_streamHealthAvailable"/> allows it;
    /// otherwise the readout stays silent rather than guessing — see
    /// <see cref="StalledReadout"/>.
    /// </summary>
    private StreamHealth _health;

    /// <summary>
    /// Whether the most recent listen ticket mint failed at the service
    /// boundary. This is based on actual requests, not the opaque HLS media
    /// handle pointing at a possibly unreachable CDN origin.
    /// </summary>
    private bool _mintFault;
    private bool _reportedServiceFault;

    /// <summary>Raised only when global service outage truth changes.</summary>
    public event EventHandler<bool>? ServiceFaultChanged;

    private void PublishServiceFault()
    {
        // The service is at fault if the last mint failed at the service, or if the node's health
        // reading says so. The event fires only when this result changes.
        bool fault = _mintFault
            || ServiceHealthPolicy.HealthIsServiceFault(_health);
        if (fault == _reportedServiceFault) return;
        _reportedServiceFault = fault;
        ServiceFaultChanged?.Invoke(this, fault);
    }

    /// <summary>
    /// Raised when the tune path came back with the session over. The UI
    /// responds with the OFF THE AIR readout so the dead end explains itself
    /// instead of presenting as a sync failure.
    /// </summary>
    public event EventHandler? SessionTerminated;

    /// <summary>
    /// Raised when the stream was taken by another install and this player
    /// stops rather than waiting for it.
    /// </summary>
    public event EventHandler? StreamDisplaced;

    private readonly object _gate = new();
    private readonly Func<string> _getAccessToken;
    private readonly MediaPlayer _player;
    private readonly Func<CancellationToken, Task>? _ensureFreshToken;
    private readonly Func<string, bool, CancellationToken,
        Task<(string Ticket, int ExpiresIn, StreamHealth Health)>>? _mintTicket;
    private readonly Func<string, CancellationToken, Task>? _releaseTicket;
    private readonly Func<bool>? _ticketsAvailable;
    private readonly Func<bool>? _seatsAvailable;
    private readonly Func<bool>? _streamHealthAvailable;
    /// <summary>
    /// Frequency whose listen ticket this player currently holds on the node,
    /// or null. Set once a ticket is minted and cleared by whichever path hands
    /// the seat back: Disconnect, a tune to a station that is off the air, a
    /// suspended frequency, or the app closing.
    /// </summary>
    private string? _ticketFrequencyId;
    private CancellationTokenSource? _session;
    private AdaptiveMediaSource? _ams;
    private MediaSource? _source;

    private const int TicketRenewMarginSeconds = 15;
    private const int OpenFailuresBeforeReMint = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private static readonly string LogPath = Path.Combine(LocalData.LogDirectory, "audio.log");
    private static readonly object LogGate = new();
    private const long MaxLogBytes = 2 * 1024 * 1024;
    private static long _logBytes = -1;

    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            string entry = $"{DateTime.Now:HH:mm:ss.fff}  {line}{Environment.NewLine}";
            lock (LogGate)
            {
                // -1 means the size is unknown: on the first call or after a failure, it is read
                // from disk once and then tracked in memory.
                if (_logBytes < 0)
                    _logBytes = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
                // Rotation keeps at most two files: when this entry would push the log past 2 MiB
                // (2,097,152), the current file replaces any older ".1" copy and a fresh log
                // starts.
                if (_logBytes + entry.Length > MaxLogBytes)
                {
                    File.Copy(LogPath, LogPath + ".1", overwrite: true);
                    File.Delete(LogPath);
                    _logBytes = 0;
                }
                File.AppendAllText(LogPath, entry);
                _logBytes += entry.Length;
            }
        }
        catch
        {
            // Any failure forgets the cached size, so the next call reads the real file length
            // again. Logging never throws into its caller.
            _logBytes = -1;
        }
    }

    /// <param name="getAccessToken">Returns the current access token. Read live so
    /// segment requests pick up a refreshed token without reattaching the source.</param>
    /// <param name="ensureFreshToken">Called before the initial manifest open so a
    /// stale access token does not waste the first request.</param>
    /// <param name="mintTicket">
    /// Posts to the listen-ticket endpoint and returns the ticket with its
    /// lifetime and health. <c>takeover</c> asks for the deliberate tune's right to
    /// evict another holder; it is only ever passed on a tune the user made, because
    /// the automatic resume moves nothing.
    /// </param>
    /// <param name="ticketsAvailable">
    /// Whether the connected node has the listen-ticket lane. Unsupplied means
    /// false, and the session opens the stream URL with the access token instead
    /// of minting against a node that would refuse it.
    /// </param>
    /// <param name="seatsAvailable">
    /// Whether the node's ticket answer carries the listen seat fields at all.
    /// It decides how a conflict on the mint is answered. Unsupplied means false.
    /// </param>
    /// <param name="streamHealthAvailable">
    /// Whether this player may display the node's stream-health readout. An
    /// unsupplied read observes nothing and keeps the readout line blank instead
    /// of fabricating "technical difficulties."
    /// </param>
    /// <param name="releaseTicket">
    /// Posts to the ticket release lane, so the seat opens without waiting for
    /// the node's lease to lapse. Used when playback has already stopped.
    /// </param>
    public HlsAudioPlayer(Func<string> getAccessToken,
        Func<CancellationToken, Task>? ensureFreshToken = null,
        Func<string, bool, CancellationToken,
            Task<(string Ticket, int ExpiresIn, StreamHealth Health)>>? mintTicket = null,
        Func<string, CancellationToken, Task>? releaseTicket = null,
        Func<bool>? ticketsAvailable = null,
        Func<bool>? seatsAvailable = null,
        Func<bool>? streamHealthAvailable = null)
    {
        _getAccessToken = getAccessToken;
        _ensureFreshToken = ensureFreshToken;
        _mintTicket = mintTicket;
        _releaseTicket = releaseTicket;
        _ticketsAvailable = ticketsAvailable;
        _seatsAvailable = seatsAvailable;
        _streamHealthAvailable = streamHealthAvailable;
        _player = new MediaPlayer { AudioCategory = MediaPlayerAudioCategory.Media };

        // Only Playing, Buffering and Opening move the state. Paused and None leave it as it is,
        // so teardown and retry set Static themselves.
        _player.PlaybackSession.PlaybackStateChanged += (session, _) =>
        {
            var playbackState = session.PlaybackState;
            Log($"playback state: {playbackState}");
            if (playbackState == MediaPlaybackState.Playing)
                SetState(AudioState.Connected);
            else if (playbackState == MediaPlaybackState.Buffering
                     || playbackState == MediaPlaybackState.Opening)
                SetState(AudioState.Connecting);
        };

        _player.MediaFailed += (_, e) =>
        {
            Log(Redact($"media failed: {e.Error} {e.ErrorMessage}"));
            SetState(AudioState.Error);
        };
    }

    private void SetState(AudioState state)
    {
        // Events and readouts change only on a real transition. A health change during static is
        // redrawn by SetHealth.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(this, state);
        // Connected and Connecting leave the readout alone, so the codec line set by
        // AudioTracksChanged stays.
        if (state == AudioState.Error)
            SetQuality("");
        else if (state == AudioState.Static)
            ApplyStaticReadout();
        else if (state == AudioState.Displaced)
            SetQuality(DisplacedReadout);
        else if (state == AudioState.Suspended)
            SetQuality(SuspendedReadout);
    }

    private void SetHealth(StreamHealth health)
    {
        if (_health == health) return;
        _health = health;
        Log("stream health: " + health.ToString().ToLowerInvariant());
        PublishServiceFault();
        // The static readout must be able to appear and vanish mid-static
        // rather than being drawn once and left stale.
        if (State == AudioState.Static) ApplyStaticReadout();
    }

    private void ApplyStaticReadout() => SetQuality(
        StaticReadoutFor(_health, _streamHealthAvailable?.Invoke() ?? false));

    /// <summary>
    /// What the middle readout line says while the static carrier plays.
    /// Only <see cref="StreamHealth.Stalled"/> is shown, and only when the
    /// capability to display the node's health is available; otherwise nothing
    /// is known, so nothing is claimed.
    /// </summary>
    public static string StaticReadoutFor(StreamHealth health,
        bool capabilityAvailable)
    {
        // Only Stalled with the capability gives text. Stalled without it, or any other health,
        // gives "".
        if (health != StreamHealth.Stalled) return "";
        return capabilityAvailable ? StalledReadout : "";
    }

    private void SetQuality(string quality)
    {
        if (Quality == quality) return;
        Quality = quality;
        if (quality.Length > 0) Log("stream quality: " + quality);
        QualityChanged?.Invoke(this, quality);
    }

    private static string FormatQuality(Windows.Media.MediaProperties.AudioEncodingProperties p)
    {
        // A track without a sample rate gives "", so the caller moves on to the next track. 48000
        // with subtype "aac" gives "AAC 48kHz", and 44100 gives "AAC 44.1kHz".
        if (p.SampleRate == 0) return "";
        double khz = p.SampleRate / 1000.0;
        string formatted = khz == Math.Floor(khz) ? $"{khz:0}kHz" : $"{khz:0.0}kHz";
        string codec = (p.Subtype ?? "").ToUpperInvariant();
        return codec.Length > 0 ? $"{codec} {formatted}" : formatted;
    }

    /// <summary>
    /// Replaces any active session and starts connecting. A station that is off
    /// the air stays on static.
    /// </summary>
    public void Connect(HttpFrequencyService.MediaHandle handle)
    {
        Log($"Connect: khz={handle.Khz} status={handle.MediaNodeStatus} " +
            $"intent={(handle.Deliberate ? "deliberate" : "automatic")} url={Redact(handle.HlsUrl)}");
        // Only "running" and "starting" count as on the air. Any other status, null included,
        // stops the session, returns the held ticket and stays on static.
        if (handle.MediaNodeStatus != "running" && handle.MediaNodeStatus != "starting")
        {
            Log("Connect: off-air, staying on static");
            string? released;
            lock (_gate)
            {
                // The ticket is taken under the lock and released outside it, so the network call
                // starts with the lock free.
                StopSessionLocked();
                released = TakeHeldTicketLocked();
            }
            SetState(AudioState.Static);
            ReleaseTicket(released, "the station stopped transmitting");
            return;
        }
        CancellationTokenSource session;
        lock (_gate)
        {
            StopSessionLocked();
            session = new CancellationTokenSource();
            _session = session;
            // The continuation clears _session only if it still points at this session, because a
            // later Connect may already have replaced it. It disposes the token source once the
            // task has ended.
            _ = RunSessionAsync(handle, session.Token)
                .ContinueWith(_ =>
                {
                    lock (_gate) { if (ReferenceEquals(_session, session)) _session = null; }
                    session.Dispose();
                }, TaskScheduler.Default);
        }
    }

    /// <summary>Stops playback and returns to the static loop. Permanent.</summary>
    public void Disconnect()
    {
        Log("Disconnect");
        string? released;
        lock (_gate)
        {
            StopSessionLocked();
            released = TakeHeldTicketLocked();
        }
        SetState(AudioState.Static);
        ReleaseTicket(released, "stopped");
    }

    /// <summary>
    /// Stops playback and waits briefly for the listen ticket's release to be
    /// accepted before returning.
    /// </summary>
    /// <remarks>
    /// Logging out is the one place the synchronous release is not enough: the
    /// caller is about to drop the very token that authenticates it, and
    /// Disconnect must be able to return without waiting. So logout awaits the
    /// release instead, bounded so a hung endpoint cannot hold it.
    /// </remarks>
    public async Task DisconnectAndReleaseAsync(TimeSpan budget)
    {
        Log("Disconnect");
        string? released;
        lock (_gate)
        {
            StopSessionLocked();
            released = TakeHeldTicketLocked();
        }
        SetState(AudioState.Static);
        // Nothing is held, or there is no release lane, so there is nothing to wait for.
        if (released == null || _releaseTicket == null)
            return;
        Log("releasing the listen ticket (logging out)");
        try
        {
            using var deadline = new CancellationTokenSource(budget);
            await _releaseTicket(released, deadline.Token).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // A timeout, a cancellation or an endpoint error all end here. Logout goes on and the
            // node's lease expires by itself.
            Log($"the listen ticket release did not finish in time ({e.Message}); the lease will lapse on its own");
        }
    }

    private string? TakeHeldTicketLocked()
    {
        string? released = _ticketFrequencyId;
        _ticketFrequencyId = null;
        return released;
    }

    private void ReleaseTicket(string? frequencyId, string why)
    {
        if (frequencyId == null || _releaseTicket == null) return;
        Log($"releasing the listen ticket ({why})");
        // Fire-and-forget with no cancellation. The result is not observed, and any failure is
        // left to the node's lease.
        _ = _releaseTicket(frequencyId, CancellationToken.None);
    }

    /// <summary>Sets output volume from a 0-100 value.</summary>
    public void SetVolume(int vol0To100) => _player.Volume = Math.Clamp(vol0To100, 0, 100) / 100.0;
    public void SetMuted(bool muted) => _player.IsMuted = muted;

    /// <summary>
    /// One station's session: mint, open, play, and on any failure tear down and go
    /// back around. Returns when cancelled or when the error is permanent.
    /// </summary>
    private async Task RunSessionAsync(HttpFrequencyService.MediaHandle handle, CancellationToken ct)
    {
        // Whether this session may hold the node-side ticket at all. Unknown or
        // absent capability leaves the lane off rather than minting against a
        // node that will refuse it.
        bool useMint = (_ticketsAvailable?.Invoke() ?? false) && _mintTicket != null;
        // Health is reset when a station starts, so the previous station's reading never shows
        // here and the service-fault flag is recomputed.
        SetHealth(StreamHealth.Unknown);

        string? ticket = null;
        var renewAt = DateTimeOffset.MinValue;
        int ticketLifetime = 0;
        int openFailures = 0;
        bool takeoverRequested = false;
        DateTimeOffset? deniedSince = null;
        bool takeoverSpent = false;
        bool takeoverRefusalLogged = false;
        bool ticketHeld = false;

        while (!ct.IsCancellationRequested)
        {
            SetState(AudioState.Connecting);
            // A new completion source per attempt, so a late failure from an old source can only
            // complete the attempt it belonged to. Asynchronous continuations keep the loop from
            // resuming inline on the media event thread.
            var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Declared inside the loop, so each attempt's download handlers count their own run.
            // They fire on other threads, hence the Interlocked calls.
            int segmentFailureRun = 0;

            // Handlers live for the whole attempt so a source that fails long after
            // CreateFromUriAsync returns is still caught.
            void OnMediaFailed(MediaPlayer s, MediaPlayerFailedEventArgs e)
            {
                failed.TrySetResult();
            }

            try
            {
                // A failed refresh is logged and the open goes ahead with the token already held.
                if (_ensureFreshToken != null) await _ensureFreshToken(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log("token refresh before open failed: " + ex.Message);
            }

            // A ticket is minted when none is held or when its renewal deadline has passed.
            if (useMint && (ticket == null || DateTimeOffset.UtcNow >= renewAt))
            {
                // The takeover request is used once. Only a TakeOver decision sets it again.
                bool takeover = takeoverRequested;
                takeoverRequested = false;
                try
                {
                    (ticket, ticketLifetime, StreamHealth ticketHealth) =
                        await _mintTicket!(handle.FrequencyId, takeover, ct);
                    SetHealth(ticketHealth);
                    if (takeover) Log("listen ticket minted by TAKEOVER — the stream moved here");
                    // Renewal comes 15 seconds before expiry, with a floor of 1 second. A 60s
                    // ticket renews after 45s, and a 10s ticket after 1s.
                    renewAt = DateTimeOffset.UtcNow.AddSeconds(
                        Math.Max(ticketLifetime - TicketRenewMarginSeconds, 1));
                    // Recorded under the lock because Disconnect, Dispose and the off-air path
                    // take it from other threads.
                    lock (_gate) _ticketFrequencyId = handle.FrequencyId;
                    _mintFault = false;
                    PublishServiceFault();
                    ticketHeld = true;
                    deniedSince = null;
                    Log($"listen ticket minted (expires in {ticketLifetime}s)");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A failure that is not an API error, such as a transport exception, is
                    // classified as 503 HTTP_503, so it counts as the service being unavailable.
                    var status = ex is FrequencyApiException fex
                        ? fex.Status
                        : HttpStatusCode.ServiceUnavailable;
                    string code = ex is FrequencyApiException fce
                        ? fce.Code
                        : "HTTP_503";
                    var action = ListenFailurePolicy.ClassifyMintFailure(status, code);
                    Log($"listen ticket mint failed: {(int)status} {code} — {action}");
                    var retryAfter = (ex as FrequencyApiException)?.RetryAfter;
                    // Logged only when the server's Retry-After lengthens the usual 5-second wait.
                    // A value above RetryAfterPolicy.Cap is reported as clamped.
                    if (RetryAfterPolicy.Raises(RetryDelay, retryAfter))
                        Log($"the server asked for {retryAfter!.Value.TotalSeconds:0}s before the next attempt"
                            + (retryAfter > RetryAfterPolicy.Cap
                                ? $" — clamped to {RetryAfterPolicy.Cap.TotalSeconds:0}s"
                                : ""));
                    _mintFault = ServiceHealthPolicy.MintFailureIsServiceFault(status, code);
                    PublishServiceFault();
                    switch (action)
                    {
                        case ListenFailureAction.Displaced:
                            // Keeps the time of the first refusal, so the elapsed span covers the
                            // whole conflict across retries. A successful mint clears it.
                            deniedSince ??= DateTimeOffset.UtcNow;
                            var response = ListenFailurePolicy.ClassifyConflict(
                                _seatsAvailable?.Invoke() ?? false, handle.Deliberate,
                                takeoverSpent, ticketHeld,
                                DateTimeOffset.UtcNow - deniedSince.Value);
                            switch (response)
                            {
                                case ConflictResponse.StopDisplaced:
                                    Log("the stream was taken by another install; stopping");
                                    StreamDisplaced?.Invoke(this, EventArgs.Empty);
                                    return;
                                case ConflictResponse.TakeOver:
                                    Log("stream held by another install; taking it (deliberate tune)");
                                    // Set before the takeover mint is tried. If that mint also
                                    // meets a conflict, the next classification knows a takeover
                                    // was already asked for.
                                    takeoverSpent = true;
                                    takeoverRequested = true;
                                    // Clearing the ticket forces a mint at the top of the loop.
                                    // continue skips the delay, so the takeover request goes out
                                    // at once.
                                    ticket = null;
                                    continue;
                                case ConflictResponse.WaitForLease:
                                    // The refused-takeover message is logged only once per
                                    // session.
                                    if (takeoverSpent && !takeoverRefusalLogged)
                                    {
                                        takeoverRefusalLogged = true;
                                        Log("takeover refused; waiting to see whether the holder's lease lapses");
                                    }
                                    else if (!takeoverSpent)
                                    {
                                        Log("stream held by another install; waiting for its lease to lapse");
                                    }
                                    ticket = null;
                                    SetState(AudioState.Static);
                                    if (await Delay(ct, RetryAfterPolicy.Wait(
                                            ListenFailurePolicy.ConflictRetry, retryAfter)))
                                        return;
                                    continue;
                                default:
                                    Log(takeoverSpent
                                        ? "takeover refused; the stream is held by a live session the lease cannot move"
                                        : "the stream is still held after its lease should have lapsed; stopping");
                                    // This state shows the PLAYING ELSEWHERE readout through
                                    // SetState.
                                    SetState(AudioState.Displaced);
                                    return;
                            }
                        case ListenFailureAction.Unplayable:
                            SetState(AudioState.Error);
                            return;
                        case ListenFailureAction.Suspended:
                            Log("the frequency is suspended — off the air by platform action, not retrying");
                            string? suspendedRelease;
                            // Taken under the lock so no other path releases the same ticket. The
                            // release call goes out after the lock is left.
                            lock (_gate) suspendedRelease = TakeHeldTicketLocked();
                            SetState(AudioState.Suspended);
                            ReleaseTicket(suspendedRelease, "the frequency was suspended");
                            return;
                        case ListenFailureAction.SessionOver:
                            SetState(AudioState.Error);
                            SessionTerminated?.Invoke(this, EventArgs.Empty);
                            return;
                        default:
                            // Any other refusal waits the retry delay, or the server's longer
                            // Retry-After, on static and then mints again.
                            ticket = null;
                            SetState(AudioState.Static);
                            if (await Delay(ct, RetryAfterPolicy.Wait(RetryDelay, retryAfter)))
                                return;
                            continue;
                    }
                }
            }
            else if (ticket != null)
            {
                Log("reusing the current listen ticket");
            }

            AdaptiveMediaSourceCreationResult? result;
            try
            {
                result = await AdaptiveMediaSource.CreateFromUriAsync(
                    useMint ? new Uri(ticket!) : WithCurrentToken(new Uri(handle.HlsUrl)));
            }
            catch (Exception ex)
            {
                Log(Redact("CreateFromUriAsync threw: " + ex.Message));
                result = null;
            }
            AdaptiveMediaSourceCreationStatus? openStatus = null;
            AdaptiveMediaSource? source = null;
            // Reading the creation result can throw as well; that counts as a failed open.
            try
            {
                openStatus = result?.Status;
                if (openStatus == AdaptiveMediaSourceCreationStatus.Success)
                    source = result!.MediaSource;
            }
            catch (Exception ex)
            {
                Log("creation result unreadable: " + Redact(ex.Message));
                openStatus = null;
                source = null;
            }

            // The session was cancelled during the open: the new source is disposed instead of
            // being played.
            if (ct.IsCancellationRequested)
            {
                SafeDispose(source);
                break;
            }

            if (openStatus != AdaptiveMediaSourceCreationStatus.Success || source == null)
            {
                openFailures++;
                Log($"manifest open failed: {openStatus?.ToString() ?? "exception"} — retrying in {RetryDelay.TotalSeconds:0}s");
                // After three opens in a row fail, the ticket is dropped, so the next pass mints
                // again. A refused mint comes back with a status and code, where the open gives
                // only an opaque status.
                if (useMint && openFailures >= OpenFailuresBeforeReMint)
                {
                    Log("repeated open failures; discarding the ticket to re-mint for a readable status");
                    ticket = null;
                    openFailures = 0;
                }
                SetState(AudioState.Static);
                if (await Delay(ct)) break;
                continue;
            }

            openFailures = 0;

            // The playback lanes live on the source. Assigned under the
            // lock: Disconnect reads both from another thread, and a source
            // that slipped in after a teardown would play with nothing left
            // to stop it.
            // Token substitution applies only without tickets; with the ticket lane, downloads go
            // out unchanged.
            if (!useMint)
                source.DownloadRequested += (_, args) =>
                    args.Result.ResourceUri = WithCurrentToken(args.ResourceUri);
            // Any completed download resets the run, so the five failures must come in a row.
            source.DownloadCompleted += (_, _) =>
                Interlocked.Exchange(ref segmentFailureRun, 0);
            source.DownloadFailed += (_, args) =>
            {
                Log(Redact($"download failed: {args.ResourceType} {args.ExtendedError?.Message}"));
                // A manifest failure ends the attempt at once. Segment and key
                // failures only do after a run of five, since a single one can
                // just mean the CDN edge is unhealthy.
                if (args.ResourceType == AdaptiveMediaSourceResourceType.Manifest)
                    failed.TrySetResult();
                else if (Interlocked.Increment(ref segmentFailureRun) >= 5)
                {
                    Log("segment failure run hit 5; treating the stream as gone");
                    failed.TrySetResult();
                }
            };

            lock (_gate)
            {
                // Checked again under the lock. Disconnect cancels and tears down under the same
                // lock, so it either removes this source or this path sees the cancellation and
                // disposes the source itself.
                if (ct.IsCancellationRequested)
                {
                    SafeDispose(source);
                    break;
                }
                _ams = source;
                var mediaSource = MediaSource.CreateFromAdaptiveMediaSource(source);
                _source = mediaSource;
                var item = new MediaPlaybackItem(mediaSource);

                // The first track that reports a sample rate gives the
                // quality readout.
                item.AudioTracksChanged += (it, _) =>
                {
                    foreach (var track in it.AudioTracks)
                    {
                        string q = FormatQuality(track.GetEncodingProperties());
                        if (q.Length > 0)
                        {
                            SetQuality(q);
                            break;
                        }
                    }
                };

                // Attached for this attempt only and removed in the finally block. The
                // constructor's handler separately moves the state to Error.
                _player.MediaFailed += OnMediaFailed;
                _player.Source = item;
                _player.Play();
            }
            Log("session playing");

            try
            {
                // On cancellation the loop leaves without tearing down, because whoever cancelled
                // has already stopped the source under the lock.
                await failed.Task.WaitAsync(ct);
                Log("session failed; will retry");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            finally
            {
                _player.MediaFailed -= OnMediaFailed;
            }

            lock (_gate)
            {
                // A cancelled session must not tear down here: by then a newer session may own
                // _ams and _source, and this would stop its playback.
                if (!ct.IsCancellationRequested) TearDownSourceLocked();
            }

            SetState(AudioState.Static);
            if (await Delay(ct)) break;
        }
    }

    /// <summary>
    /// Delays for <see cref="RetryDelay"/>, or for the given span, and reports
    /// whether the wait was cancelled.
    /// </summary>
    private static Task<bool> Delay(CancellationToken ct) => Delay(ct, RetryDelay);

    /// <summary>
    /// Returns true when the wait was cancelled, and false when the full span passed.
    /// </summary>
    private static async Task<bool> Delay(CancellationToken ct, TimeSpan wait)
    {
        try
        {
            await Task.Delay(wait, ct);
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    private void SafeDispose(IDisposable? disposable)
    {
        string? failure = TryDispose(disposable);
        if (failure != null)
            Log("dispose threw during teardown: " + failure);
    }

    /// <summary>
    /// Disposes a native resource and returns the redacted message of the
    /// exception that raised, or null when disposing succeeded.
    /// </summary>
    public static string? TryDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
            return null;
        }
        catch (Exception e)
        {
            return Redact(e.Message);
        }
    }

    /// <summary>
    /// Replaces the value of any <c>ticket</c> or <c>token</c> query parameter so
    /// a credential never reaches the log.
    /// </summary>
    public static string? Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // The parameter name keeps any prefix: "?ticket=abc&x=1" becomes "?ticket=***&x=1", and
        // "access_token=xyz" becomes "access_token=***".
        return Regex.Replace(text, @"([\w-]*(?:ticket|token))=[^&\s]*", "$1=***", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns the URI with the current access token substituted in. The resource URIs the
    /// Adaptive Media Source hands back from the manifest carry the token that was current when
    /// the manifest was requested; substituting here keeps segment requests valid after a
    /// per-session token refresh, without ever reattaching the source mid-stream (which cannot be
    /// done without an audible gap).
    /// </summary>
    private Uri WithCurrentToken(Uri uri)
    {
        string token = _getAccessToken();
        // With no token, the URI goes out unchanged.
        if (string.IsNullOrEmpty(token)) return uri;

        // Any existing "token=" entry is dropped and the current one appended: "?a=1&token=old"
        // becomes "?a=1&token=new".
        var parts = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("token=", StringComparison.Ordinal))
            .Append("token=" + Uri.EscapeDataString(token));
        var builder = new UriBuilder(uri) { Query = string.Join('&', parts) };
        return builder.Uri;
    }

    private void StopSessionLocked()
    {
        // Cancel can race the continuation that disposes a finished session's token source.
        try { _session?.Cancel(); }
        catch (ObjectDisposedException) { }
        _session = null;
        TearDownSourceLocked();
    }

    private void TearDownSourceLocked()
    {
        // The player is stopped and detached before the sources are disposed, so it never holds a
        // disposed source.
        _player.Pause();
        _player.Source = null;
        _source?.Dispose();
        _source = null;
        _ams?.Dispose();
        _ams = null;
    }

    public void Dispose()
    {
        string? released;
        lock (_gate)
        {
            StopSessionLocked();
            released = TakeHeldTicketLocked();
        }
        // The release is fire-and-forget, so closing never waits on the node.
        ReleaseTicket(released, "the radio is closing");
        _player.Dispose();
    }
}
