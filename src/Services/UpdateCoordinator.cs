using System.Windows;
using System.Windows.Threading;
using Tuner.Services.Api;

namespace Tuner.Services;

/// <summary>
/// Owns the native client's auto-update policy: how it relates the server's
/// declared versions to a Velopack check of the self-hosted feed. Mandatory below the
/// declared breaking-change floor, optional at/above. Listens for the server-published
/// version signal on the control-plane socket (plus a slow poll as the offline fallback).
/// Policy only — the Velopack plumbing stays in UpdateService.
/// </summary>
public sealed class UpdateCoordinator
{
    /// <summary>The ONLY host a delivered feed url may point at. The feed url is delivered
    /// by the server, so this bounds a compromised/bugged server from pointing Velopack at
    /// an arbitrary host that would install whatever it serves. Anything that isn't this
    /// host, over https, is refused (a bare string compare would be trivially bypassed by
    /// a longer host name or a userinfo prefix).</summary>
    private const string FeedHost = "updates.control.example";

    /// <summary>
    /// The fallback cadence when no deploy signal arrives.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Applies only to non-forced checks. Forced ones skip the gap but not the single-flight guard.
    /// </summary>
    private static readonly TimeSpan MinCheckGap = TimeSpan.FromSeconds(60);

    private readonly FrequencyApiClient _api;
    private readonly DispatcherTimer _pollTimer;
    private UpdateService? _update;
    private bool _checking;
    /// <summary>The service whose deploy signal <see cref="Start"/> subscribed to; Stop unsubscribes.</summary>
    private IFrequencyService? _deploySource;
    /// <summary>
    /// MinValue lets the first non-forced check pass the gap.
    /// </summary>
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    /// <summary>A newer build is downloaded and ready for next launch (optional updates
    /// stage silently; nothing ever forces a restart mid-session).</summary>
    public event EventHandler? UpdateStaged;

    /// <summary>Below the server's declared floor and the feed has a newer release.</summary>
    public event EventHandler? MandatoryUpdateRequired;

    public string? StagedVersion => _update?.IsStaged == true ? _update.PendingVersion : null;
    public bool HasStagedUpdate => _update?.IsStaged == true;

    /// <summary>The Velopack updater behind this coordinator, for flows that drive the
    /// apply themselves. Null until a trusted feed check instantiates it.</summary>
    public UpdateService? UpdateServiceOrNull => _update;

    public UpdateCoordinator(FrequencyApiClient api)
    {
        _api = api;
        _pollTimer = new DispatcherTimer { Interval = PollInterval };
        // The task is discarded. CheckAsync catches every Exception itself, so nothing surfaces
        // from the tick.
        _pollTimer.Tick += (_, _) => _ = CheckAsync(false, raiseEvents: true);
    }

    /// <summary>Pure decision rule: below the declared floor => mandatory; at/above => an
    /// available release is optional. No release found above us => none (a dev build above
    /// the latest feed entry stays put). Unparseable versions fail soft to None/Optional.</summary>
    public static UpdateAction Decide(string currentVersion, string minVersion, bool hasNewerRelease)
    {
        // With ("1.2.0", "1.3.0", true) the result is Mandatory. With ("1.3.0", "1.3.0", true) it
        // is Optional. Without a newer release it is always None, whatever the floor.
        if (!hasNewerRelease) return UpdateAction.None;
        return Below(currentVersion, minVersion) ? UpdateAction.Mandatory : UpdateAction.Optional;
    }

    /// <summary>
    /// Either version failing to parse gives false. A malformed minVersion can therefore never make
    /// an update mandatory.
    /// </summary>
    private static bool Below(string currentVersion, string minVersion) =>
        Version.TryParse(currentVersion, out var cur) &&
        Version.TryParse(minVersion, out var min) &&
        cur < min;

    private static bool IsBelowFloor(string minVersion) => Below(UpdateService.CurrentVersion, minVersion);

    /// <summary>True only for an https url whose host is exactly the release-feed host
    /// (case-insensitive; a userinfo prefix resolves the host to the userinfo target and
    /// is rejected; a longer host that merely starts with the feed host is a different
    /// host and is rejected). Unparseable => false (fail closed: no feed is better than a
    /// wrong one).</summary>
    public static bool IsTrustedFeed(string? feedUrl)
    {
        // Null, empty or relative urls all fail here.
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var uri)) return false;
        // Only scheme and host are compared, so the port, path and query are accepted as given.
        return uri.Scheme == Uri.UriSchemeHttps
               && string.Equals(uri.Host, FeedHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Startup path: after the version handshake, check and react. Returns
    /// non-null when the decision is mandatory and the caller must block on the update
    /// flow. A refused (untrusted) feed is treated as None: there is no channel to talk to.</summary>
    public async Task<(UpdateService Update, bool MandatoryInstalled)?> CheckAtStartupAsync()
    {
        // Forced past the cooldown. A pass already in flight still makes this return None.
        var action = await CheckAsync(force: true, raiseEvents: false, stageOptional: false);
        // Null unless the pass ended Mandatory with an updater in place. When a tuple is returned,
        // its bool is always true.
        return _update is null || action != UpdateAction.Mandatory ? null : (_update, true);
    }

    /// <summary>Start the ws signal + slow poll after Ready. A server deploy triggers a
    /// rate-limited check; the poll is the reconnect fallback. The initial check runs now.</summary>
    public void Start(IFrequencyService service)
    {
        // Deploy signals use non-forced checks, so they share the 60-second gap.
        service.ServerDeployed += OnServerDeployed;
        _deploySource = service;
        _pollTimer.Start();
        // Forced, so it runs even when the startup check finished seconds earlier.
        _ = CheckAsync(true);
    }

    public void Stop()
    {
        _pollTimer.Stop();
        if (_deploySource is not null) _deploySource.ServerDeployed -= OnServerDeployed;
        _deploySource = null;
    }

    private void OnServerDeployed(object? sender, EventArgs e) => _ = CheckAsync(false);

    private static void OnUi(Action action)
    {
        Dispatcher? d = Application.Current?.Dispatcher;
        // With no WPF Application, or already on the UI thread, the action runs inline. Otherwise
        // it is queued, and the caller does not wait for it.
        if (d is null || d.CheckAccess()) action();
        else d.BeginInvoke(action);
    }

    /// <summary>One check-and-act pass. `raiseEvents` false is the blocking startup path:
    /// there are no subscribers worth notifying (no window exists yet) and the caller acts
    /// on the returned decision directly. `stageOptional` false skips the background
    /// download of an optional release. Returns the decision so the caller can act
    /// (mandatory-on-startup gates the session until this resolves).</summary>
    private async Task<UpdateAction> CheckAsync(bool force, bool raiseEvents = true, bool stageOptional = true)
    {
        // A call arriving while a pass is awaiting gets None immediately. It does not get the
        // running pass's result.
        if (_checking) return UpdateAction.None;                 // single-flight
        var now = DateTimeOffset.UtcNow;
        // A deploy at 0s runs and a second at 30s is dropped. One at 61s runs, provided the 0s
        // pass got far enough to record _lastCheck.
        if (!force && now - _lastCheck < MinCheckGap) return UpdateAction.None;   // a ws burst collapses to one check

        _checking = true;
        try
        {
            var policy = await _api.GetClientVersionPolicyAsync("tuner-windows");
            if (policy is null || string.IsNullOrEmpty(policy.FeedUrl))
                return UpdateAction.None;                        // API unreachable: try again at the next signal/poll, gate nothing

            // Untrusted feed url => refuse the whole pass (no stage, no gate, nothing recorded
            // for the cooldown): a compromised/bugged server can't steer the updater off-host.
            if (!IsTrustedFeed(policy.FeedUrl))
            {
                HlsAudioPlayer.Log($"update: REFUSED untrusted feed '{policy.FeedUrl}' " +
                    $"(only https://{FeedHost} is accepted)");
                return UpdateAction.None;
            }

            // Built once from the first trusted url. Later policies with a different trusted url
            // keep using this instance.
            _update ??= new UpdateService(policy.FeedUrl);
            if (!_update.IsInstalled) return UpdateAction.None;  // portable/dev run: there is nothing to update (and no version to compare against)
            _lastCheck = now;                                     // the dev-build skip is cheap and never marks "checked"

            var newer = await _update.CheckAsync();
            // A newer release and current 1.2.0 with min 1.3.0 gives Mandatory. The same release
            // with min 1.0.0 gives Optional.
            var action = Decide(UpdateService.CurrentVersion, policy.MinVersion, newer);
            if (action == UpdateAction.None)
            {
                // Observe-only: the feed has nothing to install. Log it; block nothing.
                if (IsBelowFloor(policy.MinVersion))
                    HlsAudioPlayer.Log($"update: below minVersion {policy.MinVersion} " +
                        $"(running {UpdateService.CurrentVersion}) but the feed has nothing newer");
                return UpdateAction.None;
            }

            // A rejected/failed download leaves the old build serving and the next check retries.
            if (action == UpdateAction.Mandatory)
                HlsAudioPlayer.Log($"update: MANDATORY {UpdateService.CurrentVersion} -> {_update.PendingVersion} " +
                    $"(min {policy.MinVersion})");
            if (action == UpdateAction.Mandatory)
            {
                // Mandatory never downloads here. Whoever handles the event, or the startup
                // caller, drives the install.
                if (raiseEvents) OnUi(() => MandatoryUpdateRequired?.Invoke(this, EventArgs.Empty));
                return action;
            }

            // In the blocking startup path the caller drives any install itself.
            if (!stageOptional) return action;

            if (_update.IsStaged) return action;                 // already staged for THIS version (repeat checks / poll while it sits)
            // Download failures throw into the catch below. A false result means the updater had
            // no pending release.
            if (!await _update.StageAsync()) return UpdateAction.None;

            HlsAudioPlayer.Log($"update: staged {_update.PendingVersion} (running {UpdateService.CurrentVersion})");
            if (raiseEvents) OnUi(() => UpdateStaged?.Invoke(this, EventArgs.Empty));
            return action;
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log("update check failed: " + ex.Message);
            return UpdateAction.None;
        }
        finally
        {
            // Runs on every return path, including the early ones, so a failed pass never blocks
            // the next.
            _checking = false;
        }
    }

    /// <summary>Optional-update UI [Install & restart]: download if needed, apply and
    /// relaunch (the caller is the one closing). Nothing happens without a pending update.</summary>
    public Task ApplyNowAsync() => _update?.ApplyAndRestartAsync() ?? Task.CompletedTask;

    /// <summary>Plain quit, but a staged package is applied once the process exits.
    /// Safe only once playback/connection teardown is done — the caller owns the order.
    /// Logged like every other Velopack touchpoint: a failed apply otherwise leaves no trace.</summary>
    public void ApplyOnExitIfStaged()
    {
        try { _update?.ApplyOnExit(); }
        catch (Exception ex) { HlsAudioPlayer.Log("update apply-on-exit failed: " + ex.Message); }
    }
}
