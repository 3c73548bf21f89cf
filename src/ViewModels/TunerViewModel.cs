using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Tuner.Core;
using Tuner.Models;
using Tuner.Services;

namespace Tuner.ViewModels;

public sealed partial class TunerViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// TunableMaxKhz itself is excluded from the range shown.
    /// </summary>
    public string KeypadHint =>
        $"Punch in a frequency between {BandPlan.FormatFull(Plan.TunableMinKhz)} and {BandPlan.FormatFull(Plan.TunableMaxKhz - 1)}, then press TUNE.";

    public string AppVersion => "v" + UpdateService.CurrentVersion;

    public ObservableCollection<Station> Stations { get; } = new();
    public BandPlan Plan { get; private set; } = BandPlan.Aviation;
    public int ScanPauseMs { get; set; } = 2_500;

    [ObservableProperty] private int _freq;
    private int _minGap;
    private int _span;
    [ObservableProperty] private int _vol;
    [ObservableProperty] private bool _mini;
    [ObservableProperty] private bool _pinned;
    [ObservableProperty] private bool _muted;
    [ObservableProperty] private bool _on = true;
    [ObservableProperty] private bool _warming = true;
    [ObservableProperty] private bool _scanning;
    [ObservableProperty] private int _dir = 1;
    [ObservableProperty] private bool _autoScan;
    [ObservableProperty] private bool _keypadOpen;
    [ObservableProperty] private bool _dirOpen;
    [ObservableProperty] private string _entry = "";
    [ObservableProperty] private int? _sleepMin;
    [ObservableProperty] private DateTime? _sleepAt;
    [ObservableProperty] private NetworkStatus _network = NetworkStatus.Connecting;
    [ObservableProperty] private bool _isOnAir;
    /// <summary>Stream resolution of the tuned station — shown in the diagnostics corner,
    /// e.g. "360p". Empty until a station is tuned.</summary>
    [ObservableProperty] private string _streamQuality = "";
    /// <summary>The tuned station's "on-air" line, shown under its name. Empty when no
    /// station is tuned.</summary>
    [ObservableProperty] private string _nowPlaying = "";
    [ObservableProperty] private Station? _current;
    public int? LastStationKhz => _lastStationKhz;
    public bool IsTuned => Current is not null;
    public int Span => _span;
    public string Readout => BandPlan.Format(Current?.Khz ?? Freq);
    public string SleepLabel => SleepRemaining is { Length: > 0 } left ? $"☾ {left}" : "☾";

    public string SleepRemaining =>
        SleepMin is int m && SleepAt is DateTime end
            ? $"{Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalMinutes))}m"
            : "";
    public string? StagedVersion => _updates?.StagedVersion;

    public string UpdateTooltip => StagedVersion is { Length: > 0 } v
        ? $"NEW VERSION {v} — INSTALL NOW"
        : "UPDATE READY — INSTALL NOW";
    public int?[] Presets { get; private set; } = new int?[FavoritesPolicy.TunerSlots];

    private readonly IFrequencyService _service;
    private readonly ISettingsStore _settings;
    private readonly UpdateCoordinator? _updates;
    private readonly DispatcherTimer _scanTimer, _sleepTimer, _warmTimer, _saveTimer;
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private DateTime _pauseUntil = DateTime.MinValue;
    private int? _lastStationKhz;
    private int? _tunedKhz;   // last frequency actually sent to the service
    /// <summary>Non-null while the tune keypad is waiting on a challenge-response code,
    /// and names the frequency that code opens.</summary>
    [ObservableProperty] private int? _secretPromptKhz;
    /// <summary>Incremented every time the tune needle leaves the frequency it was
    /// secretly probed for, so a late probe result from the old frequency can't open a
    /// drawer the user has already navigated away from. Monotonic, never reset.</summary>

    private int _secretProbeSeq;

    [ObservableProperty] private double _signal;

    public TunerViewModel(IFrequencyService service, ISettingsStore settings, UpdateCoordinator? updates = null)
    {
        _service = service; _settings = settings; _updates = updates;
        var s = settings.Current;
        // Until stations load, the minimum gap and span are the whole plan length.
        _minGap = Plan.LengthKhz; _span = Plan.LengthKhz;
        // Volume is clamped to 0–100.
        _freq = s.Freq; _vol = Math.Clamp(s.Vol, 0, 100);
        _mini = s.Mini; _pinned = s.Pinned;
        _lastStationKhz = s.LastStationKhz;
        // Saved presets are used only when exactly six are stored. Otherwise all six slots start
        // empty.
        Presets = s.Presets is { Length: FavoritesPolicy.TunerSlots } p ? p : new int?[FavoritesPolicy.TunerSlots];

        _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _scanTimer.Tick += (_, _) => TickScan();
        _sleepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _sleepTimer.Tick += (_, _) => TickSleep();
        _warmTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1700) };
        _warmTimer.Tick += (_, _) => { _warmTimer.Stop(); Warming = false; };
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); PersistNow(); };
        _service.StatusChanged += (_, st) => Network = st;
        // Service events are marshalled to the UI dispatcher before the bound collection is
        // touched.
        _service.NowPlayingChanged += (_, u) => _ = _ui.InvokeAsync(() => ApplyNowPlaying(u));
        _service.StationsChanged += (_, _) => _ = _ui.InvokeAsync(SyncStationsFromService);
        // Later favorites changes never trigger migration, which happens at startup only.
        _service.FavoritesChanged += (_, _) => _ = _ui.InvokeAsync(() => SyncAccountFavoritesAsync(false));
        Network = _service.Status;

        if (_updates is not null)
        {
            _updates.UpdateStaged += (_, _) =>
            {
                UpdateReady = true;
                OnPropertyChanged(nameof(StagedVersion));
                OnPropertyChanged(nameof(UpdateTooltip));
            };
            UpdateReady = _updates.HasStagedUpdate;
        }
    }

    [ObservableProperty] private bool _updateReady;
    private bool _accountFavorites;

    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        if (_updates is null) return;
        // Settings are saved synchronously before the service stops and the update is applied.
        PersistNow();
        await _service.StopAsync();
        await _updates.ApplyNowAsync();
    }

    // ----------------------------------------------------------------- lifecycle

    public async Task InitializeAsync()
    {
        _warmTimer.Start();
        var saved = _lastStationKhz;   // ReloadStationsAsync's widening sweep may store over it
        await ReloadStationsAsync();
        RestoreLastStation(saved);
        Derive();
        // Prefers the derived station, then the saved last station, then the raw needle.
        await TuneExactAsync(Current?.Khz ?? saved ?? Freq, TuneIntent.Deliberate);
        await SyncAccountFavoritesAsync(true);
    }

    private async Task SyncAccountFavoritesAsync(bool allowMigration)
    {
        var list = await _service.GetFavoritesAsync();
        // Null means account favorites are unavailable. Local presets stay in use and
        // _accountFavorites stays false.
        if (list is null) return;
        _accountFavorites = true;
        // Migration runs once. The flag is saved before the list is re-read, and the pre-migration
        // list is kept if the re-read returns null.
        if (allowMigration && !_settings.Current.FavoritesMigrated)
        {
            foreach (var (slot, khz) in FavoritesPolicy.PlanMigration(Presets, list))
                await _service.MigrateLocalPresetAsync(slot, khz);
            _settings.Current.FavoritesMigrated = true;
            _settings.Save();
            list = await _service.GetFavoritesAsync() ?? list;
        }
        // The account list replaces the local presets.
        Presets = FavoritesPolicy.ToPresetSlots(list);
        OnPropertyChanged(nameof(Presets));
        Persist();
    }

    /// <summary>Restores the station tuned when the app last closed — but only while
    /// the plan still contains it. A cached plan from before the deployment changed
    /// could otherwise pin the needle to something this deployment can't reach.</summary>
    private void RestoreLastStation(int? saved)
    {
        // A restored station is snapped to the grid.
        if (saved is int khz && Plan.InBand(khz))
            Freq = Plan.SnapToGrid(khz);
    }

    public async Task ReloadStationsAsync()
    {
        var list = await _service.GetStationsAsync();
        Stations.Clear();
        foreach (var s in list) Stations.Add(s);

        var old = Plan;
        var server = _service.ServerBandPlan ?? BandPlan.ForStations(Stations.Select(s => s.Khz));
        // The last station joins the cover set so RestoreLastStation can find it in band after a
        // reload.
        var widened = server.WidenToCover(Stations.Select(s => s.Khz).Append(_lastStationKhz ?? -1));
        // The old instance is kept when the dial is unchanged, so the reference check below fires
        // only on a real change.
        Plan = old.SameDialAs(widened) ? old : widened;
        if (!ReferenceEquals(old, Plan))
        {
            OnPropertyChanged(nameof(Plan));
            OnPropertyChanged(nameof(KeypadHint));
            Freq = Plan.InBand(Freq) ? Plan.SnapToGrid(Freq)
                : Browsable.FirstOrDefault()?.Khz ?? Plan.SnapToGrid(Plan.MinKhz);
            // Drop any preset that no longer fits the dial — it could not be tuned
            // in this deployment and would hint at a frequency the app cannot reach.
            bool dropped = false;
            for (int i = 0; i < Presets.Length; i++)
                if (Presets[i] is int p && !Plan.InBand(p)) { Presets[i] = null; dropped = true; }
            if (dropped) { OnPropertyChanged(nameof(Presets)); PersistNow(); }
        }
        OnPropertyChanged(nameof(Browsable));
        RecomputeBandMetrics();
        Derive();
    }

    private void RecomputeBandMetrics()
    {
        int planLength = Plan.LengthKhz;
        var gaps = new List<int>();
        // Starting at the plan length means _minGap stays at the plan length when there are fewer
        // than two stations.
        int min = planLength;
        for (int i = 1; i < Stations.Count; i++)
        {
            int g = Stations[i].Khz - Stations[i - 1].Khz;
            gaps.Add(g);
            if (g < min) min = g;
        }
        gaps.Sort();
        // With an even gap count this takes the upper of the two middle gaps. With fewer than two
        // stations it falls back to the plan length.
        int median = gaps.Count > 0 ? gaps[gaps.Count / 2] : planLength;
        _minGap = min;
        // Span is eight median gaps, capped at the plan length and floored at 32 steps. Example:
        // step 25, length 10000, median 200 gives max(800, min(10000, 1600)) = 1600.
        _span = Math.Max(Plan.StepKhz * 32, Math.Min(planLength, median * 8));
        OnPropertyChanged(nameof(Span));
    }

    /// <summary>Which station the dial is on.</summary>
    private void Derive()
    {
        Station? best = null;
        double bestDistance = double.MaxValue;
        foreach (var s in Stations)
        {
            double d = Math.Abs(Plan.WrapDelta(s.Khz - Freq));
            if (d < bestDistance) { bestDistance = d; best = s; }
        }
        // Capture tolerance is the smaller of half a grid step (at least 50 kHz) and half the
        // closest station gap, so neighbouring stations' windows never overlap. Example: step 25,
        // min gap 200 gives min(50, 100) = 50 kHz. A zero gap from duplicate frequencies falls
        // back to 100, giving 50.
        double tol = Math.Min(Math.Max(50, Plan.StepKhz / 2.0), (_minGap > 0 ? _minGap : 100) / 2.0);
        bool onAir = best is not null && bestDistance <= tol;
        Current = onAir ? best : null;
        Signal = onAir ? 1 : Math.Max(0, 1 - bestDistance / 300.0) * 0.7;
    }

    // ----------------------------------------------------------------- tuning

    /// <summary>Records whether <paramref name="khz"/> is a known station frequency
    /// before the tune is sent.</summary>
    private Task TuneExactAsync(int khz, TuneIntent intent)
    {
        // Only a known station frequency, or the last station, is recorded. Off-station tunes
        // leave null, so ReconcileTune retunes as soon as any station derives as Current.
        _tunedKhz = Stations.Any(s => s.Khz == khz) || khz == _lastStationKhz ? khz : null;
        return _service.TuneAsync(khz, intent);
    }

    /// <summary>Called when a fresh station list lands, which may have made the tuned station
    /// name a new frequency whose stream is different.</summary>
    private void ReconcileTune()
    {
        if (!On) return;
        if (Current is { } c)
        {
            if (c.Khz != _tunedKhz) TuneExactAsync(c.Khz, TuneIntent.Automatic);
        }
        else _tunedKhz = null;
    }

    public void SetFreq(double khz, bool fromScan = false)
    {
        SecretPromptKhz = null;
        // Bumping the sequence makes every probe already in flight discard its answer.
        _secretProbeSeq++;
        Freq = Plan.SnapToGrid(khz);
        // Manual tunes stop a scan. Scan-driven tunes keep it running.
        if (!fromScan) { Scanning = false; SyncScanTimer(); }
        Derive();
        // On a station this tunes its exact kHz rather than the snapped needle.
        _ = TuneExactAsync(Current?.Khz ?? Freq, fromScan ? TuneIntent.Automatic : TuneIntent.Deliberate);
        Persist();
    }

    public void Nudge(int steps) => SetFreq(Freq + steps * Plan.StepKhz);

    [RelayCommand]
    public void Seek(int direction)
    {
        int cur = Current?.Khz ?? Freq;
        Station? next = null; double bestDistance = double.MaxValue;
        foreach (var s in Browsable)
        {
            double d = Plan.WrapDelta(s.Khz - cur) * direction;
            // d > 1 skips the current station and anything within 1 kHz of it.
            if (d > 1 && d < bestDistance) { bestDistance = d; next = s; }
        }
        // Nothing ahead wraps to the lowest station going up, or the highest going down.
        next ??= direction > 0 ? Browsable.MinBy(s => s.Khz) : Browsable.MaxBy(s => s.Khz);
        // A lone station already at cur leaves the dial where it is.
        if (next is not null && next.Khz != cur) SetFreq(next.Khz);
    }

    public void ScanPressed(int direction)
    {
        if (AutoScan) ToggleScan(direction);
        else Seek(direction);
    }

    public void ToggleScan(int direction)
    {
        if (Scanning) { Scanning = false; }
        else { Dir = direction; Scanning = true; _pauseUntil = DateTime.MinValue; }
        SyncScanTimer();
    }

    public void ToggleAuto() { AutoScan = !AutoScan; Scanning = false; SyncScanTimer(); }

    private void SyncScanTimer()
    {
        if (Scanning && !_scanTimer.IsEnabled) _scanTimer.Start();
        else if (!Scanning && _scanTimer.IsEnabled) _scanTimer.Stop();
    }

    internal void TickScan()
    {
        var now = DateTime.UtcNow;
        if (!Scanning || now < _pauseUntil) return;

        // A zero direction scans upward.
        int dir = Dir == 0 ? 1 : Dir;
        // One scan hop is Span/60 rounded to whole grid steps, but never under six steps. Example:
        // step 25 and span 1600 give round(1.07) = 1 step = 25, so the hop is 150 kHz per 80 ms
        // tick.
        int maxHop = Math.Max(Plan.StepKhz * 6, (int)Math.Round(Span / 60.0 / Plan.StepKhz) * Plan.StepKhz);
        Station? next = null;
        double nearest = double.MaxValue;
        foreach (var s in Browsable)
        {
            double d = Plan.WrapDelta(s.Khz - Freq) * dir;
            // Takes the nearest Browsable station ahead within one hop.
            if (d > 0 && d <= maxHop && d < nearest) { next = s; nearest = d; }
        }

        if (next is not null)
        {
            // The needle holds on a found station for ScanPauseMs. TickScan returns early until
            // then.
            _pauseUntil = now.AddMilliseconds(ScanPauseMs);
            SetFreq(next.Khz, fromScan: true);
        }
        else
        {
            int nextKhz = Freq + maxHop * dir;
            // Past an edge the sweep jumps to the opposite edge. MaxKhz itself is never used as a
            // position.
            if (!Plan.InBand(nextKhz)) nextKhz = dir > 0 ? Plan.MinKhz : (Plan.MaxKhz - 1);
            SetFreq(nextKhz, fromScan: true);   // empty patch of sky — sweep on, no pause
        }
    }

    public void RecallPreset(int slot)
    {
        if (slot is < 0 or >= FavoritesPolicy.TunerSlots) return;
        if (Presets[slot] is not int k) return;
        // A favorite outside the public plan is re-probed with the server rather than
        // tuned directly; the needle only moves once the probe answers.
        if (!Plan.InBand(k))
        {
            // Frequencies outside the tunable range are ignored without a message.
            if (Plan.IsTunable(k))
            {
                SecretPromptKhz = null;
                _secretProbeSeq++;
                Scanning = false;
                SyncScanTimer();
                _ = ProbeBeyondBandAsync(k, _secretProbeSeq, openDrawerForCode: true);
            }
            return;
        }
        SetFreq(k);
        // The preset landed off any station, so the server is asked whether it needs a code.
        // SetFreq has already bumped the sequence, so this probe is current.
        if (Current is null) _ = ProbeSecretFromPresetAsync(k, _secretProbeSeq);
    }

    public void SavePreset(int slot)
    {
        if (slot is < 0 or >= FavoritesPolicy.TunerSlots) return;
        if (_accountFavorites)
        {
            var st = Current;
            if (st?.FrequencyId is null)
            {
                HlsAudioPlayer.Log($"preset {slot+1} not saved: nothing tuned at {Freq} kHz to favorite");
                return;
            }
            // Stores the station's exact kHz, not the needle position. The server slot is 1-based.
            Presets[slot] = st.Khz;
            _ = _service.SaveFavoriteAsync(slot + 1, st.FrequencyId);
        }
        else
            Presets[slot] = Freq;
        OnPropertyChanged(nameof(Presets));
        Persist();
    }

    private async Task ProbeSecretFromPresetAsync(int khz, int seq)
    {
        try
        {
            if (await _service.ProbeByNumberAsync(khz) == SecretProbe.CodeRequired
                && seq == _secretProbeSeq && On)
            {
                DirOpen = false;
                KeypadOpen = true;
                SecretPromptKhz = khz;
            }
        }
        catch { /* non-fatal */ }
    }

    public bool IsPresetActive(int slot)
        => Presets[slot] is int k && (k == (Current?.Khz ?? int.MinValue) || k == Freq);

    public void ToggleDirectory()
    {
        if (DirOpen) { DirOpen = false; return; }
        KeypadOpen = false;
        DirOpen = true;
    }

    public void ToggleKeypad()
    {
        if (KeypadOpen) { KeypadOpen = false; return; }
        DirOpen = false;
        KeypadOpen = true;
    }

    public void KeyTap(string k)
    {
        if (k == "⌫")
        {
            if (Entry.Length > 0) Entry = Entry[..^1];
            return;
        }
        if (k == "." && Entry.Contains('.')) return;
        // Seven characters fits an entry such as "118.275".
        if (Entry.Length >= 7) return;
        Entry += k;
    }

    public void KeyEnter()
    {
        if (double.TryParse(Entry, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double mhz))
        {
            // Entry is read in MHz. For example, "121.5" gives 121500 kHz.
            int khz = (int)Math.Round(mhz * 1000);
            if (Plan.InBand(khz))
            {
                SetFreq(khz);                     // exact tune — no snap to station spacing
                // SetFreq bumped the sequence just above, so this probe carries the current value.
                _ = ProbeSecretAsync(khz, _secretProbeSeq); // server decides if this is a secret
            }
            else if (Plan.IsTunable(khz))
            {
                // A tunable frequency outside the band: the server is asked first, and
                // the needle only moves once it answers.
                SecretPromptKhz = null;
                _secretProbeSeq++;
                Scanning = false;
                SyncScanTimer();
                _ = ProbeBeyondBandAsync(khz, _secretProbeSeq);
            }
            else HlsAudioPlayer.Log($"keypad TUNE ignored: {khz} kHz is outside the " +
                $"{Plan.TunableMinKhz}-{Plan.TunableMaxKhz} kHz range this deployment can tune");
        }
        // The entry clears whether or not it parsed.
        Entry = "";
    }

    /// <summary>Asks the server about a keypad- or preset-chosen frequency outside the
    /// public band. <paramref name="openDrawerForCode"/> (used by preset recall) opens
    /// the secret drawer straight away when the server names a code challenge.</summary>
    private async Task ProbeBeyondBandAsync(int khz, int seq, bool openDrawerForCode = false)
    {
        try
        {
            var probe = await _service.ProbeByNumberAsync(khz);
            // A result for a frequency the user has left, or one arriving after power-off, is
            // dropped.
            if (seq != _secretProbeSeq || !On) return;    // the user has already moved on

            if (probe == SecretProbe.CodeRequired)
            {
                if (openDrawerForCode) { DirOpen = false; KeypadOpen = true; }
                // Only a keypad is waiting for the code — a preset-driven probe must
                // never leave a stale number behind to capture the next keypress.
                if (KeypadOpen) SecretPromptKhz = khz;
                return;
            }
            // No code needed: settle the needle there once the plan covers it.
            WidenPlanForStations();
            if (Plan.InBand(khz)) SettleNeedle(khz);
        }
        catch { /* a failed probe leaves the needle where it was */ }
    }

    private void SettleNeedle(int khz)
    {
        // This moves only the needle and readout. No tune is sent to the service here.
        Freq = Plan.SnapToGrid(khz);
        Derive();
        Persist();
    }

    /// <summary>After an ordinary tune, asks the server whether this frequency needs a
    /// code and only then opens the challenge prompt. <paramref name="seq"/> guards
    /// against the needle having moved on.</summary>
    private async Task ProbeSecretAsync(int khz, int seq)
    {
        try
        {
            var probe = await _service.ProbeByNumberAsync(khz);
            // The prompt opens only while the keypad is still open. Otherwise the suppressed
            // challenge is only logged.
            if (probe == SecretProbe.CodeRequired && seq == _secretProbeSeq && KeypadOpen && On)
                SecretPromptKhz = khz;
            else if (probe == SecretProbe.CodeRequired)
                HlsAudioPlayer.Log($"spy suppressed at khz={khz}: code was required but " +
                    $"seq={seq}/{_secretProbeSeq} keypadOpen={KeypadOpen} on={On}");
        }
        catch { /* non-fatal — the needle is already exact */ }
    }

    /// <summary>Presents the keypad's secret code for the currently-prompted frequency.
    /// Clears the prompt on success or ban; leaves it open on a recoverable miss so the
    /// user can retry.</summary>
    public async Task<SecretJoin> SubmitSecretCodeAsync(string code)
    {
        // Without a pending prompt the service is never called.
        if (SecretPromptKhz is not int khz) return SecretJoin.Failed;
        var result = await _service.JoinWithCodeAsync(khz, code);
        // Any other result leaves the prompt open for a retry.
        if (result is SecretJoin.Joined or SecretJoin.Banned) SecretPromptKhz = null;
        if (result == SecretJoin.Joined)
        {
            // The unlocked frequency may sit outside the current plan.
            WidenPlanForStations();
            if (Plan.InBand(khz)) SettleNeedle(khz);
        }
        return result;
    }

    public void CancelSecretPrompt() => SecretPromptKhz = null;

    public void CycleSleep()
    {
        int?[] stops = { null, 15, 30, 60 };
        // A SleepMin not among the stops gives -1. Adding one then lands on index 0, so the timer
        // turns off.
        int i = Array.FindIndex(stops, o => o == SleepMin);
        SleepMin = stops[(i + 1) % stops.Length];
        _sleepTimer.Stop();
        // UTC, to match the comparison in TickSleep.
        SleepAt = SleepMin is int m ? DateTime.UtcNow.AddMinutes(m) : null;
        if (SleepMin != null) _sleepTimer.Start();
        OnPropertyChanged(nameof(SleepLabel));
        OnPropertyChanged(nameof(SleepRemaining));
    }

    private void TickSleep()
    {
        if (SleepAt is null) { _sleepTimer.Stop(); return; }
        if (DateTime.UtcNow >= SleepAt)
        {
            _sleepTimer.Stop();
            SleepMin = null; SleepAt = null;
            OnPropertyChanged(nameof(SleepLabel));
            OnPropertyChanged(nameof(SleepRemaining));
            // Expiry powers off, which also raises PowerOffRequested.
            PowerOff();
        }
        else OnPropertyChanged(nameof(SleepLabel));
    }

    // ----------------------------------------------------------------- power & now playing

    /// <summary>Raised whenever the tuner powers off, so the host can finish shutting down.</summary>
    public event EventHandler? PowerOffRequested;

    public void TogglePower() { if (On) PowerOff(); else PowerOn(); }

    private void PowerOn()
    {
        // Warming stays true until the warm timer's single 1.7 s tick.
        On = true; Warming = true; _warmTimer.Start();
        _ = TuneExactAsync(Current?.Khz ?? _lastStationKhz ?? Freq, TuneIntent.Deliberate);
    }

    private void PowerOff()
    {
        On = false; Scanning = false; SyncScanTimer();
        _ = _service.StopAsync();
        // Settings are written synchronously before the host is told to shut down.
        PersistNow();
        PowerOffRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleMute() => Muted = !Muted;
    public void ChangeVolume(int delta) { Vol = Math.Clamp(Vol + delta, 0, 100); Persist(); }

    private void ApplyNowPlaying(NowPlayingUpdate u)
    {
        var station = Stations.FirstOrDefault(s => s.Khz == u.Khz);
        // Updates for frequencies not in the list are dropped.
        if (station is null) return;
        if (u.NowPlayingTag is not null) station.NowPlayingTag = u.NowPlayingTag;
        if (u.ListenerCount is int n) station.ListenerCount = n;
        if (Current?.Khz == u.Khz) NowPlaying = station.NowPlayingTag;
    }

    public IEnumerable<Station> Browsable => Stations.Where(s => SecretStationPolicy.ReachableByBrowsing(s.PubliclyListable));
    public IEnumerable<Station> ByPopularity => Browsable.OrderByDescending(s => s.ListenerCount);
    public int OnAirCount => Browsable.Count(s => s.OnAir);

    public async Task<bool> RefreshStationStatsAsync()
    {
        if (!await _service.RefreshStationStatsAsync()) return false;
        OnPropertyChanged(nameof(Browsable));
        OnPropertyChanged(nameof(OnAirCount));
        return true;
    }

    private void SyncStationsFromService()
    {
        var fresh = _service.CurrentStations;
        var keep = fresh.Select(s => s.Khz).ToHashSet();
        // Walks backwards so RemoveAt does not skip the next element.
        for (var i = Stations.Count - 1; i >= 0; i--)
            if (!keep.Contains(Stations[i].Khz)) Stations.RemoveAt(i);
        var have = Stations.Select(s => s.Khz).ToHashSet();
        foreach (var s in fresh)
        {
            if (have.Contains(s.Khz)) continue;
            // Inserts in ascending kHz order, which the adjacent-gap loop in RecomputeBandMetrics
            // depends on.
            int idx = 0;
            while (idx < Stations.Count && Stations[idx].Khz < s.Khz) idx++;
            Stations.Insert(idx, s);
        }
        // The plan widens before Derive, so tolerance and span come from the new metrics.
        WidenPlanForStations();
        OnPropertyChanged(nameof(Browsable));
        Derive();
        // Must follow Derive because it reads Current.
        ReconcileTune();
    }

    /// <summary>Keeps the hard-edge band guard from snapping away a station the server
    /// places outside the plan. Returns true if the plan widened. The needle never
    /// auto-jumps; that remains a deliberate action.</summary>
    private bool WidenPlanForStations()
    {
        var wider = Plan.WidenToCover(Stations.Select(s => s.Khz));
        // Relies on WidenToCover handing back the same instance when nothing needs widening.
        if (ReferenceEquals(wider, Plan)) return false;
        Plan = wider;
        OnPropertyChanged(nameof(Plan));
        RecomputeBandMetrics();
        return true;
    }

    // ----------------------------------------------------------------- persistence

    private void Persist() { _saveTimer.Stop(); _saveTimer.Start(); }
    public void PersistNow()
    {
        var st = _settings.Current;
        st.Freq = Freq; st.Vol = Vol; st.Presets = Presets;
        st.Mini = Mini; st.Pinned = Pinned; st.LastStationKhz = _lastStationKhz;
        _settings.Save();
    }

    // ----------------------------------------------------------------- property hooks

    partial void OnFreqChanged(int value) => OnPropertyChanged(nameof(Readout));

    partial void OnVolChanged(int value) => Persist();

    partial void OnMiniChanged(bool value) => Persist();

    partial void OnPinnedChanged(bool value) => Persist();

    partial void OnOnChanged(bool value)
    {
        if (!value) SecretPromptKhz = null;
    }

    partial void OnKeypadOpenChanged(bool value)
    {
        if (!value) SecretPromptKhz = null;
    }

    partial void OnCurrentChanged(Station? value)
    {
        OnPropertyChanged(nameof(IsTuned));
        OnPropertyChanged(nameof(Readout));
        NowPlaying = value?.NowPlayingTag ?? "";
        if (value is not null && value.Khz != _lastStationKhz)
        {
            _lastStationKhz = value.Khz;
            Persist();
        }
    }
}
