using Velopack;

namespace Tuner.Services;

/// <summary>
/// Velopack wrapper for the native client updater: check, stage in advance,
/// then apply either with a restart or when the app exits. The old version keeps
/// serving when an update fails and the next session re-checks.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Last argument passed when the fresh build relaunches after an
    /// update apply.</summary>
    public const string RelaunchedArg = "--relaunched";

    /// <summary>
    /// Bound to the feed url given at construction for this instance's whole life.
    /// </summary>
    private readonly UpdateManager _mgr;
    /// <summary>
    /// Replaced by every CheckAsync, and null when the feed had nothing newer. That null makes
    /// IsStaged false even after an earlier download.
    /// </summary>
    private UpdateInfo? _pending;

    /// <summary>Version the staged package was downloaded for. Downloads run on a
    /// background task and an apply can be triggered while they're still in flight,
    /// so "a package is staged" is never learned by asking the (possibly half-written)
    /// package dir: this field is written only after Velopack reports the download
    /// complete, then checked against the version the current check actually targets.</summary>
    private string? _stagedVersion;

    public UpdateService(string feedUrl) => _mgr = new UpdateManager(feedUrl);

    /// <summary>Running build's assembly version, MAJOR.MINOR.PATCH (Velopack versions
    /// are plain three-part release versions).</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>True only for a Velopack-installed app. Portable/dev runs do nothing:
    /// there's no release to compare against and nothing to stage.</summary>
    public bool IsInstalled => _mgr.IsInstalled;

    /// <summary>Version targeted by the pending check, if any check has found one.</summary>
    public string? PendingVersion => _pending?.TargetFullRelease?.Version?.ToString();

    /// <summary>Downloaded and ready to apply "now" without another download. True only
    /// when the completed download was FOR the pending version — see _stagedVersion.</summary>
    public bool IsStaged => StagedSatisfies(_stagedVersion, PendingVersion);

    /// <summary>Pure: a finished download counts as staged only when it matches the
    /// version the current check targets. A null pending version (nothing to target)
    /// is never staged, whatever stale download-against-nothing value remains.</summary>
    public static bool StagedSatisfies(string? stagedVersion, string? pendingVersion)
        => stagedVersion is not null && stagedVersion == pendingVersion;

    /// <summary>True when the feed advertises a NEWER version than this build. Exceptions
    /// propagate to the caller, which treats them as "no update, carry on".</summary>
    public async Task<bool> CheckAsync()
    {
        // Leaves _pending untouched on portable runs, so staging and apply stay no-ops.
        if (!_mgr.IsInstalled) return false;                 // portable/dev build: no updates
        _pending = await _mgr.CheckForUpdatesAsync();
        // Velopack returns null when the feed has no release above this build.
        return _pending is not null;
    }

    /// <summary>Download the pending update without applying it. A staged package is
    /// reused by ApplyAndRestartAsync's own already-downloaded path — no double download.</summary>
    public async Task<bool> StageAsync(CancellationToken ct = default)
    {
        if (_pending is null) return false;
        if (IsStaged) return true;                           // already downloaded for this version
        // Record the outcome only once the download has actually FINISHED: an apply
        // can be triggered while this is still in flight, so an in-progress record
        // would leave it applying a package that's still being written.
        await _mgr.DownloadUpdatesAsync(_pending, cancelToken: ct);
        // Reached only after the download completes. A throw or cancellation leaves the previous
        // value, so IsStaged stays false for this target.
        _stagedVersion = PendingVersion;
        return true;
    }

    /// <summary>Download (if needed), then apply and relaunch. Caller owns quitting the process.
    /// Marks the single-instance handover window first so the next launch can take over
    /// from this instance while it is still in its quit teardown.</summary>
    public async Task ApplyAndRestartAsync()
    {
        if (_pending is null) return;
        if (!IsStaged)                                       // a staged-but-unapplied package is reused as-is
            await _mgr.DownloadUpdatesAsync(_pending);

        // Both steps come before the apply, which hands the process over to Velopack's updater.
        SingleInstance.AllowForegroundHandover();
        // Persist the window placement now, as the normal close path does, before the apply.
        App.SaveWindowPlacement();
        // The relaunched build receives RelaunchedArg as its argument.
        _mgr.ApplyUpdatesAndRestart(_pending.TargetFullRelease, new[] { RelaunchedArg });
    }

    /// <summary>Quit-then-apply: the staged package is applied once this process exits,
    /// without a relaunch. Safe only after audio/teardown is done (the caller's
    /// apply sequence owns that ordering). No-op if nothing is staged.</summary>
    public void ApplyOnExit()
    {
        // Requires the finished download to match the pending target. The pattern also skips a
        // pending update with no TargetFullRelease.
        if (IsStaged && _pending?.TargetFullRelease is { } pkg)
            _mgr.WaitExitThenApplyUpdates(pkg, silent: true, restart: false);
    }
}
