using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Tuner.Controls;
using Tuner.Core;
using Tuner.Models;
using Tuner.Services;
using Tuner.Services.Api;
using Tuner.ViewModels;
using Tuner.Views;
using Button = System.Windows.Controls.Button;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Tuner;

/// <summary>
/// The radio. Wires the shell to the view-model and paints what the bare controls can't: the
/// palette chips, every preset in its station's accent, the directory drawer and the mini-bar.
/// </summary>
public partial class MainWindow : Window
{
    static readonly Duration DrawerDuration = new(TimeSpan.FromMilliseconds(450));
    static readonly KeySpline DrawerSpline = new(0.4, 0, 0.2, 1);

    /// <summary>
    /// The sleep crescent: a big disc with a second, smaller disc excluded from it — one path.
    /// </summary>
    static readonly Geometry CrescentGeometry = CreateCrescent();

    /// <summary>
    /// This is the grace period, in seconds, passed to the forced update window.
    /// </summary>
    const int MandatoryGraceSeconds = 60;

    /// <summary>The sleep button's crescent glyph; recoloured while the timer runs.</summary>
    Path? _sleepCrescent;

    TextBlock? _sleepMinutes;

    readonly TunerViewModel _vm;
    readonly ToggleButton?[] _presetButtons = new ToggleButton[FavoritesPolicy.TunerSlots];

    /// <summary>
    /// A press held this long saves the preset; anything shorter recalls it.
    /// </summary>
    readonly DispatcherTimer _holdTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// -1 means no hold is in progress.
    /// </summary>
    int _holdSlot = -1;
    bool _holdFired;

    readonly List<Rectangle> _chips = new();
    readonly DispatcherTimer _chaseTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    int _chaseIndex;
    const double ChipRestOpacity = 0.28;

    const double DrawerHeight = 220;

    HlsAudioPlayer? _audio;
    StaticNoisePlayer? _static;
    ListenerPresence? _presence;
    /// <summary>
    /// 0 means no stream is connected.
    /// </summary>
    volatile int _connectedKhz;

    public MainWindow(TunerViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Topmost = vm.Pinned;

        // Restore the last dragged-to spot for whichever surface is showing — before the first
        // layout, so there's no visible jump. No saved spot → CenterScreen, and
        // RestoreWindowPosition settles it once layout's done.
        var pos = vm.Mini ? App.Settings.Current.MiniPos : App.Settings.Current.MainPos;
        // With no saved spot, WindowStartupLocation stays CenterScreen, and the on-screen check in
        // RestoreWindowPosition still runs once the window loads.
        if (pos is not null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = pos.X;
            Top = pos.Y;
        }

        BuildHeaderButtonContent();
        BuildPresets();
        BuildKeypad();

        // The spy square's secret code entry.
        SpySquare.CodeSubmitted += async (_, code) =>
        {
            // Any exception counts as Failed, so the busy state is always cleared and the entry
            // stays open for another try.
            SpySquare.SetBusy(true);
            SecretJoin join;
            try { join = await _vm.SubmitSecretCodeAsync(code); }
            catch { join = SecretJoin.Failed; }
            SpySquare.SetBusy(false);

            // A rejected code just says so and stays open for another go.
            if (join is SecretJoin.WrongCode or SecretJoin.Failed)
            {
                SpySquare.ShowRejected();
                return;
            }
        };
        SpySquare.Cancelled += (_, _) => _vm.CancelSecretPrompt();

        // The wheels and the dial tape: volume, a step of tuning, and a drag or roll of the tape.
        VolWheel.Delta += OnVolumeDelta;
        TuneWheel.Delta += OnTuneDelta;
        Dial.Tune += OnDialTune;

        // The mini-bar's photo instead of a flat fill.
        if (AssetLibrary.Brush("minibar", Stretch.UniformToFill) is { } miniBar) MiniBar.Background = miniBar;
        // The screen bezel over the dial window.
        if (AssetLibrary.Overlay("screen-bezel") is { } bezel) { ScreenBezel.Source = bezel; ScreenBezel.Visibility = Visibility.Visible; }

        _holdTimer.Tick += OnHoldElapsed;
        _chaseTimer.Tick += OnChaseTick;
        _statsTimer.Tick += (_, _) => _ = RefreshStatsAndDirectoryAsync();
        _vm.PropertyChanged += OnVmPropertyChanged;
        // A change to the directory can change which station colours an active tile.
        _vm.Stations.CollectionChanged += (_, _) => UpdatePresetStates();
        _vm.PowerOffRequested += (_, _) => FadeOutAndExit();
        // A mandatory update opens its modal over whichever surface is showing — main or mini.
        if (App.Updates is { } coordinator) coordinator.MandatoryUpdateRequired += OnMandatoryUpdate;

        Loaded += async (_, _) =>
        {
            RestoreWindowPosition();
            RefreshTransientUi();
            RefreshDirectory();
            UpdateStatsPolling();
            await InitAudioAsync();
        };

        // Closing saves the window's spot; Closed stops the timers and disposes the audio.
        Closing += (_, _) => SaveWindowPosition();
        // The timers are stopped so they do not keep ticking against a closed window.
        Closed += (_, _) => { _statsTimer.Stop(); _chaseTimer.Stop(); _holdTimer.Stop(); _audio?.Dispose(); _static?.Dispose(); _presence?.Dispose(); };
    }

    /// <summary>
    /// A mandatory update is due. Opens <see cref="UpdateWindow"/> in force mode once, as a
    /// modal: centred on screen while the mini-bar is showing, owned by this window otherwise.
    /// </summary>
    bool _mandatoryShown;
    void OnMandatoryUpdate(object? sender, EventArgs e)
    {
        // The latch keeps a second MandatoryUpdateRequired from stacking another modal while one
        // is already open.
        if (_mandatoryShown || App.Updates is not { } coordinator) return;
        _mandatoryShown = true;
        var service = coordinator.UpdateServiceOrNull;
        // Without an update service nothing is shown, and the latch is released so a later request
        // can try again.
        if (service is null) { _mandatoryShown = false; return; }
        var window = new UpdateWindow(service, mandatory: true, UpdateService.CurrentVersion,
            MandatoryGraceSeconds);
        // In mini mode the dialog is left unowned and centred on the screen rather than placed
        // over the small bar.
        if (_vm.Mini) window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else window.Owner = this;
        window.ShowDialog();
        // ShowDialog blocks until the modal closes. Releasing the latch afterwards lets a later
        // requirement open it again.
        _mandatoryShown = false;
    }

    async Task InitAudioAsync()
    {
        // Only the live service has media. With any other service _audio stays null, and every
        // later audio call here goes through ?. and does nothing.
        if (App.Service is not HttpFrequencyService live) return;
        try
        {
            _audio = new HlsAudioPlayer(
                () => live.AccessToken,
                live.EnsureFreshAccessTokenAsync,
                live.MintListenTicketAsync,
                live.ReleaseListenTicketAsync,
                () => live.HasHlsTickets,
                () => live.HasSessionSeats,
                () => live.HasStreamHealth);
            _audio.ServiceFaultChanged += (_, faulted) => live.ReportServiceFault(faulted);
            // Connect on the handle the service actually holds, whenever it changes; presence
            // follows the same signal.
            live.MediaHandleChanged += (_, handle) =>
            {
                _connectedKhz = handle.Khz;
                _audio?.Connect(handle);
                UpdatePresence(handle);
            };

            // Presence — how many are listening to this frequency.
            _presence = new ListenerPresence(live.BaseAddress, () => live.AccessToken,
                (freq, ct) => live.AcquirePresenceAsync(freq, ct));

            // Audio state → the on-air display; quality → the view-model.
            _audio.StateChanged += (_, st) =>
                Dispatcher.BeginInvoke(() => _vm.IsOnAir = st == AudioState.Connected);
            // The events report only later changes, so the current state, quality, volume and mute
            // are copied across once here.
            _vm.IsOnAir = _audio.State == AudioState.Connected;
            _audio.QualityChanged += (_, q) => Dispatcher.BeginInvoke(() => _vm.StreamQuality = q);
            _vm.StreamQuality = _audio.Quality;
            _audio.SetVolume(_vm.Vol);
            _audio.SetMuted(_vm.Muted);

            // A terminated session, from either the service or the player, takes the same path.
            live.SessionTerminated += (_, end) => OnSessionTerminated(end);
            // A termination raised by the player carries no reason of its own, so it is treated as
            // RevokedByUser.
            _audio.SessionTerminated += (_, _) => OnSessionTerminated(new SessionEnd(SessionEndReason.RevokedByUser));
            // Likewise a displaced stream.
            live.StreamDisplaced += (_, _) => OnStreamDisplaced();
            _audio.StreamDisplaced += (_, _) => OnStreamDisplaced();

            // Static between stations.
            _static = new StaticNoisePlayer();
            UpdateStaticNoise();

            // Connect on a handle the service already holds, or tune to get one.
            if (live.LastMediaHandle is { } h)
            {
                _connectedKhz = h.Khz;
                _audio.Connect(h); UpdatePresence(h);
            }
            else await live.TuneAsync(_vm.Current?.Khz ?? _vm.LastStationKhz ?? _vm.Freq, TuneIntent.Deliberate);
        }
        catch (Exception ex)
        {
            // Any failure here leaves the radio without sound, but the rest of the window keeps
            // working, since _audio is null again.
            HlsAudioPlayer.Log($"audio player unavailable: {HlsAudioPlayer.Redact(ex.ToString())}");
            _audio?.Dispose();
            _audio = null;
        }
    }

    bool _sessionOver;

    /// <summary>
    /// The shared terminal path for an ended session: not an app exit. Drops the station's
    /// connection state and, unless a sign-out or erasure is already handing over, restarts
    /// into sign-in with the session-end notice. Idempotent across the callbacks that can both
    /// fire. Marshalled to the UI thread: the audio player raises from its own.
    /// </summary>
    void OnSessionTerminated(SessionEnd end)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnSessionTerminated(end)); return; }
        // _sessionOver is shared with OnStreamDisplaced and OnAboutYou. Whichever ends the session
        // first runs, and the rest do nothing.
        if (_sessionOver) return;
        _sessionOver = true;

        // Our own logout or erasure already runs the sign-in handover — don't restart here too.
        var erasing = App.ErasureInFlight || end.Reason == SessionEndReason.AccountDeleted;
        var handedOff = erasing || App.SignOutInFlight;
        var why = erasing ? "erasure in flight; leaving the receipt up"
            : App.SignOutInFlight ? "sign-out in flight; leaving the handover to it"
            : end.Reason switch
            {
                SessionEndReason.SupersededByNewSignIn => "another sign-in took this seat",
                _ => "revoked (signed out elsewhere, or a credential the server will not take again)",
            };
        HlsAudioPlayer.Log($"session terminated: {why}" + (handedOff ? "" : "; restarting into sign-in"));

        // The teardown runs even when another flow is handing over; only the restart below is
        // skipped.
        _connectedKhz = 0;
        _audio?.Disconnect();
        _presence?.Stop();
        _static?.SetActive(false);
        if (handedOff) return;

        (App.Service as HttpFrequencyService)?.DropSession();
        App.SaveWindowPlacement();
        App.RestartForSignIn("session ended", SessionEndNotice.ToArgs(end));
    }

    /// <summary>
    /// Another machine took the audio: close this app, keeping the session. Latched, so it runs
    /// once; stands down while a sign-out or erasure is handing over. Marshalled to the UI thread.
    /// </summary>
    void OnStreamDisplaced()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnStreamDisplaced); return; }
        if (_sessionOver) return;
        _sessionOver = true;
        var erasing = App.ErasureInFlight;
        var handedOff = erasing || App.SignOutInFlight;
        HlsAudioPlayer.Log(!handedOff
            ? "stream displaced: another machine took the audio; closing (session kept)"
            : erasing
                ? "stream displaced: the erasure took the session; leaving the receipt up"
                : "stream displaced: the sign-out took the session; leaving the handover to it");
        _connectedKhz = 0;
        _audio?.Disconnect();
        _presence?.Stop();
        _static?.SetActive(false);
        if (handedOff) return;
        // This shuts down rather than restarting into sign-in, because the session stays valid on
        // this machine.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// One station's connected-listener count — <see cref="ListenerPresence"/> — runs only while
    /// the media node is running or starting.
    /// </summary>
    void UpdatePresence(HttpFrequencyService.MediaHandle handle)
    {
        // Any other status stops the presence count, so listeners are only counted for a node that
        // can serve audio.
        if (handle.MediaNodeStatus is "running" or "starting") _presence?.Start(handle.FrequencyId);
        else _presence?.Stop();
    }

    // ---- ViewModel → UI ---------------------------------------------------

    void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The view-model can raise changes from a background thread, so the handler re-enters
        // itself on the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnVmPropertyChanged(sender, e)); return; }
        switch (e.PropertyName)
        {
            case nameof(TunerViewModel.NowPlaying):
                UpdateMarquees();
                RefreshDirectory();
                break;
            case nameof(TunerViewModel.Current):
                UpdateMarquees();
                RefreshDirectory();
                UpdateDialGlow();
                BuildPaletteChips();
                UpdatePresetStates();
                // With the live service, drop the audio only when what's tuned no longer agrees
                // with what's connected; the stub has no media, so on-air just follows the station.
                if (App.Service is HttpFrequencyService)
                {
                    if (AudioTeardownPolicy.ShouldDisconnect(_vm.Current?.Khz, _connectedKhz))
                    {
                        // _connectedKhz is reset before disconnecting, so later checks see nothing
                        // connected until the next media handle arrives.
                        _connectedKhz = 0;
                        _audio?.Disconnect();
                        _presence?.Stop();
                    }
                }
                else
                {
                    // Setting IsOnAir raises its own change, which in turn updates the static and
                    // the chip chase.
                    _vm.IsOnAir = _vm.Current is not null;
                }
                break;
            case nameof(TunerViewModel.IsOnAir):
                UpdateStaticNoise();
                UpdateChipChase();
                break;
            case nameof(TunerViewModel.Muted):
                UpdateMuteButtons();
                _audio?.SetMuted(_vm.Muted);
                UpdateStaticNoise();
                break;
            case nameof(TunerViewModel.Vol):
                _audio?.SetVolume(_vm.Vol);
                UpdateStaticNoise();
                break;
            case nameof(TunerViewModel.On):
                UpdatePowerButton();
                // Powering off drops the audio and presence. The static update that follows
                // silences the noise too, since it needs _vm.On.
                if (!_vm.On) { _connectedKhz = 0; _audio?.Disconnect(); _presence?.Stop(); }
                UpdateStaticNoise();
                break;
            case nameof(TunerViewModel.SleepLabel):
            case nameof(TunerViewModel.SleepRemaining):
                UpdateSleepButton();
                break;
            case nameof(TunerViewModel.Presets):
            case nameof(TunerViewModel.Freq):
                UpdatePresetStates();
                break;
            case nameof(TunerViewModel.KeypadOpen):
            case nameof(TunerViewModel.DirOpen):
                SyncDrawers();
                UpdateStatsPolling();
                break;
            case nameof(TunerViewModel.SecretPromptKhz):
                SyncSecretPrompt();
                break;
            case nameof(TunerViewModel.Pinned):
                Topmost = _vm.Pinned;
                break;
        }
    }

    void RefreshTransientUi()
    {
        UpdateMuteButtons();
        UpdatePowerButton();
        UpdateSleepButton();
        UpdateMarquees();
        UpdatePresetStates();
        UpdateDialGlow();
        BuildPaletteChips();
    }

    /// <summary>
    /// The static follows the shell's volume and mute, and plays only while the radio is on and
    /// nothing is on air.
    /// </summary>
    void UpdateStaticNoise()
    {
        if (_static is null) return;
        _static.SetVolume(_vm.Vol);
        _static.SetMuted(_vm.Muted);
        // For example, on and tuned but not yet connected means IsOnAir is false, so static plays
        // until the stream connects.
        _static.SetActive(_vm.On && !_vm.IsOnAir);
    }

    // ---- displays ----------------------------------------------------------

    /// <summary>One chip per palette colour of the current station, at rest until it goes on air (<see cref="OnChaseTick"/>).</summary>
    void BuildPaletteChips()
    {
        // The chase is stopped first, so StartChase, which skips a running timer, begins again
        // from chip 0 on the new palette.
        StopChase();
        PaletteChips.Children.Clear();
        _chips.Clear();

        foreach (var c in EffectivePalette(_vm.Current))
        {
            var chip = new Rectangle
            {
                Width = 10, Height = 10,
                Margin = new Thickness(0, 0, 4, 0),
                RadiusX = 1.5, RadiusY = 1.5,
                Fill = new SolidColorBrush(c),
                Opacity = ChipRestOpacity,
            };
            PaletteChips.Children.Add(chip);
            _chips.Add(chip);
        }

        UpdateChipChase();
    }

    /// <summary>The station's brand palette, or three shades of its accent when it has none.</summary>
    static IEnumerable<Color> EffectivePalette(Station? s)
    {
        if (s is null) yield break;
        if (s.BrandPalette is { Count: > 0 } palette)
        {
            foreach (var hex in palette) yield return ColorUtil.Parse(hex);
        }
        else
        {
            var c = s.AccentColor;
            // The order is lighter, base, then darker.
            yield return Shift(c, 1.28);
            yield return c;
            yield return Shift(c, 0.7);
        }
    }

    /// <summary>
    /// Each channel is scaled and clamped, and the cast truncates. With R = 200: a factor of 1.28
    /// gives 256, clamped to 255; a factor of 0.7 gives 140. FromRgb always returns an opaque
    /// colour.
    /// </summary>
    static Color Shift(Color c, double f) =>
        Color.FromRgb((byte)Math.Clamp(c.R * f, 0, 255), (byte)Math.Clamp(c.G * f, 0, 255), (byte)Math.Clamp(c.B * f, 0, 255));

    /// <summary>
    /// The chase across the chips while on air: the lit chip at 1.0, the one trailing at 0.55,
    /// the rest at ChipRestOpacity.
    /// </summary>
    void UpdateChipChase()
    {
        if (_chips.Count == 0) { StopChase(); return; }
        if (_vm.IsOnAir) StartChase();
        else
        {
            StopChase();
            foreach (var chip in _chips) chip.Opacity = ChipRestOpacity;
        }
    }

    void StartChase()
    {
        // Repeated on-air notifications leave a running chase where it is rather than snapping it
        // back to chip 0.
        if (_chaseTimer.IsEnabled) return;
        _chaseIndex = 0;
        // The first frame is painted at once, rather than after the first 300 ms tick.
        OnChaseTick(null, EventArgs.Empty);
        _chaseTimer.Start();
    }

    void StopChase()
    {
        if (_chaseTimer.IsEnabled) _chaseTimer.Stop();
    }

    void OnChaseTick(object? sender, EventArgs e)
    {
        if (_chips.Count == 0) { StopChase(); return; }
        for (var i = 0; i < _chips.Count; i++)
        {
            // C#'s % keeps the sign of the left operand, so n is added and the result reduced
            // again to get a distance of 0..n-1. With 3 chips and _chaseIndex 0, chip 0 is 0
            // behind (lit), chip 2 gives (-2 % 3 + 3) % 3 = 1 (trailing), and chip 1 is 2 behind
            // (rest).
            var behind = ((_chaseIndex - i) % _chips.Count + _chips.Count) % _chips.Count;
            _chips[i].Opacity = behind switch
            {
                0 => 1.0,
                1 => 0.55,
                _ => ChipRestOpacity,
            };
        }

        // The index wraps at the chip count; with 3 chips it runs 0, 1, 2, 0.
        _chaseIndex = (_chaseIndex + 1) % _chips.Count;
    }

    /// <summary>
    /// The dial glows in its station's accent; with no station it falls back to a dimmer amber.
    /// </summary>
    void UpdateDialGlow()
    {
        var accent = _vm.Current?.AccentColor;
        Dial.Effect = new DropShadowEffect
        {
            ShadowDepth = 0, BlurRadius = accent is null ? 22 : 26,
            Color = accent ?? Color.FromRgb(0xFF, 0xBE, 0x5A), Opacity = accent is null ? 0.4 : 0.5,
        };
    }

    /// <summary>
    /// MUTE/MUTED on both surfaces: red while muted, gold otherwise.
    /// </summary>
    void UpdateMuteButtons()
    {
        MuteBtn.Content = _vm.Muted ? "MUTED" : "MUTE";
        MiniMuteBtn.Content = _vm.Muted ? "MUTED" : "MUTE";
        var fg = _vm.Muted ? (Brush)FindResource("MuteRedBrush") : (Brush)FindResource("GoldBrush");
        MuteBtn.Foreground = fg;
        MiniMuteBtn.Foreground = fg;
    }

    /// <summary>
    /// The sleep and power buttons' content, built once: the crescent with its label, and the ⏻ glyph.
    /// </summary>
    void BuildHeaderButtonContent()
    {
        // The crescent glyph — a moon bitten by a second disc, built as one path.
        _sleepCrescent = new Path
        {
            Data = CrescentGeometry,
            Fill = (Brush)FindResource("GoldBrush"),
            Width = 10, Height = 10, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
        };
        _sleepMinutes = new TextBlock { Text = "SLEEP", Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var sleepStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sleepStack.Children.Add(_sleepCrescent);
        sleepStack.Children.Add(_sleepMinutes);
        SleepBtn.Content = sleepStack;

        PowerBtn.Content = new TextBlock
        {
            Text = "⏻", FontFamily = (FontFamily)FindResource("FontSymbol"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>On → power green; off → gold.</summary>
    void UpdatePowerButton()
    {
        PowerBtn.Foreground = _vm.On ? (Brush)FindResource("PowerGreenBrush") : (Brush)FindResource("GoldBrush");
        System.Windows.Automation.AutomationProperties.SetName(PowerBtn, _vm.On ? "Power, on" : "Power, off");
    }

    void UpdateSleepButton()
    {
        // A non-empty SleepRemaining is the only sign that the timer is running.
        var timing = !string.IsNullOrEmpty(_vm.SleepRemaining);
        var fg = (Brush)FindResource(timing ? "LedAmberBrush" : "GoldBrush");
        SleepBtn.Foreground = fg;
        if (_sleepCrescent is not null) _sleepCrescent.Fill = fg;
        if (_sleepMinutes is not null) _sleepMinutes.Text = timing ? _vm.SleepRemaining : "SLEEP";
        System.Windows.Automation.AutomationProperties.SetName(SleepBtn,
            timing ? $"Sleep timer, {_vm.SleepRemaining} left" : "Sleep timer");
    }

    static Geometry CreateCrescent()
    {
        // The big disc with the small one excluded, as one frozen geometry.
        var moon = new EllipseGeometry(new Point(5, 5), 5, 5);
        // The bite disc sits up and to the right inside the 10×10 moon, so what is left is a
        // crescent opening toward the top right.
        var bite = new EllipseGeometry(new Point(7.4, 3.4), 4.3, 4.3);
        var crescent = new CombinedGeometry { GeometryCombineMode = GeometryCombineMode.Exclude, Geometry1 = moon, Geometry2 = bite };
        // Freezing makes the shared static geometry immutable, so every crescent path can use the
        // same instance.
        crescent.Freeze();
        return crescent;
    }

    /// <summary>
    /// The marquee shows the suspension banner if the station has one, else its live tag; the
    /// mini-bar prefixes the callsign, and prompts to tune or scan when there is nothing to show.
    /// </summary>
    void UpdateMarquees()
    {
        // A suspension banner replaces the tag.
        var banner = StationSuspensionPresentation.BannerFor(_vm.Current?.Suspension);
        var suspended = !string.IsNullOrEmpty(banner);
        var tag = suspended ? banner : _vm.Current?.NowPlayingTag ?? "";
        // A tag of only whitespace counts as no tag. The main marquee then shows nothing, and the
        // mini-bar shows the tune-or-scan prompt.
        var hasTag = !string.IsNullOrWhiteSpace(tag);

        NowPlaying.Text = hasTag ? tag : "";
        MiniNowPlaying.Text = _vm.Current is { } s && hasTag
            ? suspended ? s.Call + " · " + banner : s.Call + " · " + tag
            : "TUNE OR SCAN";

        // Only real station text scrolls; the prompt stays still.
        MiniNowPlaying.Scroll = _vm.Current is not null && hasTag;
    }

    // ---- presets ------------------------------------------------------------

    sealed record PresetVisuals(TextBlock Freq, Border Lamp);

    void BuildPresets()
    {
        // The six slots match both the array size and the six columns of PresetRow.
        for (var slot = 0; slot < FavoritesPolicy.TunerSlots; slot++)
        {
            var number = new SpacedText
            {
                Text = (slot + 1).ToString(), // The slot number, in brass.
                FontFamily = (FontFamily)FindResource("FontLabel"),
                FontWeight = FontWeights.SemiBold, FontSize = 8, Spacing = 0.1,
                Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0x60, 0x38)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };

            var freq = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("FontBody"), FontWeight = FontWeights.Medium,
                FontSize = 13, Foreground = (Brush)FindResource("CreamTextBrush"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Text = "—",
            };

            // The station's colour as a halo behind the frequency; empty when the slot is idle
            // or its station unknown.
            var lamp = new Border
            {
                IsHitTestVisible = false, Margin = new Thickness(-20, -10, -20, -10),
                CornerRadius = new CornerRadius(9),
            };

            var content = new Grid();
            content.Children.Add(lamp);   // the halo, behind the glyphs
            content.Children.Add(freq);

            var cellStack = new StackPanel();
            cellStack.Children.Add(number);
            cellStack.Children.Add(content);

            var tile = new ToggleButton
            {
                Style = (Style)FindResource("CreamToggleStyle"),
                Content = cellStack,
                Margin = new Thickness(slot == 0 ? 0 : 3.5, 0, slot == FavoritesPolicy.TunerSlots - 1 ? 0 : 3.5, 0),
                Tag = new PresetVisuals(freq, lamp),
            };

            var captured = slot;
            // Preview events are used because ButtonBase marks the left-button press as handled,
            // so the bubbling MouseLeftButtonDown would never reach these handlers.
            tile.PreviewMouseLeftButtonDown += (_, _) => BeginHold(captured);
            tile.PreviewMouseLeftButtonUp += (_, _) => EndHold(captured);

            // Keyboard: Space holds and releases the same way the mouse does.
            tile.PreviewKeyDown += (_, e) => { if (e.Key == Key.Space && !e.IsRepeat) BeginHold(captured); };
            tile.PreviewKeyUp += (_, e) => { if (e.Key == Key.Space) EndHold(captured); };

            // Highlight tracking follows the button's own Click, however it was fired.
            tile.Click += (_, _) => UpdatePresetStates();
            _presetButtons[slot] = tile;
            PresetRow.Children.Add(tile);
        }

        UpdatePresetStates();
    }

    void BeginHold(int slot) { _holdSlot = slot; _holdFired = false; _holdTimer.Start(); }
    void OnHoldElapsed(object? sender, EventArgs e)
    {
        // DispatcherTimer repeats, so it is stopped first. Each hold then saves at most once,
        // however long the button stays down.
        _holdTimer.Stop();
        // A release stops the timer and sets _holdSlot to -1, but a tick already queued can still
        // arrive. Without this check it would save a preset for a press that has already ended.
        if (_holdSlot < 0) return; // The release already won the race and cleared it.
        // Setting this before the save tells EndHold that the hold already acted, so the release
        // that follows does not also recall the slot.
        _holdFired = true;
        _vm.SavePreset(_holdSlot);
        UpdatePresetStates();
    }
    void EndHold(int slot)
    {
        _holdTimer.Stop();
        // The slot comes from the tile being released, not from _holdSlot, so a release still
        // recalls even after a tick has cleared _holdSlot.
        if (!_holdFired) _vm.RecallPreset(slot); // Short tap recalls; this flag only guards the long-hold case.
        _holdSlot = -1;
        _holdFired = false;
        // Sync the pushed-in state to the recall/save result right here rather than waiting on
        // PropertyChanged.
        UpdatePresetStates();
    }

    void UpdatePresetStates()
    {
        for (var i = 0; i < FavoritesPolicy.TunerSlots; i++)
        {
            if (_presetButtons[i] is not { } b) continue;
            // Presets must hold at least six entries; a null entry means an empty slot, shown as
            // "—".
            var khz = _vm.Presets[i];
            var active = _vm.IsPresetActive(i);
            b.IsChecked = active;

            // The stored frequency, always.
            if (b.Tag is not PresetVisuals v)
            {
                continue;
            }

            v.Freq.Text = khz is { } f ? BandPlan.Format(f) : "—";
            b.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                $"Preset {i + 1}, {(khz is { } k ? BandPlan.Format(k) : "empty")}");

            // Station colour on the active tile; a station unknown to the directory falls back
            // to the plain tile.
            var station = active
                ? _vm.Current ?? _vm.Stations.FirstOrDefault(s => s.Khz == khz)
                : null;
            if (station is { } s)
            {
                var c = s.AccentColor;
                // The halo fades out from the centre: alpha 240 at the middle, 180 at 0.42, 92 at
                // 0.72 and 0 at the edge, so no hard rim shows. Freezing it makes the brush
                // immutable.
                v.Lamp.Background = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5),
                    RadiusX = 0.5, RadiusY = 0.5,
                    GradientStops =
                    {
                        new GradientStop(ColorUtil.WithAlpha(ColorUtil.EnsureLegibleOnDark(c, 0.88), 240), 0),
                        new GradientStop(ColorUtil.WithAlpha(ColorUtil.EnsureLegibleOnDark(c, 0.82), 180), 0.42),
                        new GradientStop(ColorUtil.WithAlpha(ColorUtil.EnsureLegibleOnDark(c, 0.78), 92), 0.72),
                        new GradientStop(ColorUtil.WithAlpha(ColorUtil.EnsureLegibleOnDark(c, 0.78), 0), 1),
                    },
                }.Also(g => g.Freeze());

                v.Freq.Foreground = new SolidColorBrush(ColorUtil.EnsureLegibleOnLight(c, 0.30));
                v.Freq.Effect = null;
            }
            else
            {
                v.Lamp.Background = null;
                v.Freq.Foreground = (Brush)FindResource("CreamTextBrush");
                v.Freq.Effect = null;
            }
        }
    }

    // ---- keypad -------------------------------------------------------------

    void BuildKeypad()
    {
        string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "0", "⌫" };
        foreach (var key in keys)
        {
            var captured = key;
            var btn = new Button
            {
                Style = (Style)FindResource("CreamButtonStyle"),
                Content = key, Margin = new Thickness(3), FontSize = 15,
            };
            if (key == "⌫") System.Windows.Automation.AutomationProperties.SetName(btn, "Backspace");
            btn.Click += (_, _) => _vm.KeyTap(captured);
            KeypadGrid.Children.Add(btn);
        }
    }

    // ---- directory / panel -------------------------------------------------

    void OnKeypadTune(object sender, RoutedEventArgs e) => _vm.KeyEnter();
    void OnStations(object sender, RoutedEventArgs e) { _vm.ToggleDirectory(); RefreshDirectory(); }
    void OnKeypad(object sender, RoutedEventArgs e) => _vm.ToggleKeypad();

    void UpdateStatsPolling()
    {
        if (!_statsTimer.IsEnabled) _statsTimer.Start();

        if (_vm.DirOpen)
        {
            _ = RefreshStatsAndDirectoryAsync();
        }
    }

    async Task RefreshStatsAndDirectoryAsync()
    {
        // A failed refresh returns false, and the dial and directory keep showing the last good
        // stats.
        if (!await _vm.RefreshStationStatsAsync())
        {
            // Keep the last good stats on a failed refresh.
            return;
        }

        // The dial is repainted after new stats arrive, since nothing else invalidates it.
        Dial.InvalidateVisual();
        RefreshDirectory();
    }

    /// <summary>
    /// True when a refresh was skipped because the directory drawer was closed.
    /// </summary>
    bool _directoryStale;

    /// <summary>
    /// Rebuilds the open directory: the top channels by popularity, then the full band.
    /// </summary>
    void RefreshDirectory()
    {
        if (DirContent is null) return;
        // When the drawer is closed, nothing is built; the next refresh made while it is open
        // rebuilds it in full.
        if (!_vm.DirOpen)
        {
            // Don't rebuild a drawer nobody can see; mark it stale instead.
            _directoryStale = true;
            return;
        }

        _directoryStale = false;
        DirContent.Children.Clear();
        var ranked = _vm.ByPopularity.ToList();

        OnAirCount.Text = $"{_vm.OnAirCount} ON AIR";
        // An empty ranking shows only the on-air count, with neither section label.
        if (ranked.Count == 0) return;

        // TOP CHANNELS — hero + four tiles. FULL BAND — the whole dial as rows.
        DirContent.Children.Add(SectionLabel("TOP CHANNELS"));
        // Rank 1 is the hero card, and ranks 2 to 5 fill the tiles. With a single station the tile
        // row is left out entirely.
        DirContent.Children.Add(HeroCard(ranked[0]));

        var tiles = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var s in ranked.Skip(1).Take(4))
            tiles.Children.Add(RankTile(s));
        if (tiles.Children.Count > 0) DirContent.Children.Add(tiles);

        DirContent.Children.Add(SectionLabel("FULL BAND"));
        foreach (var s in _vm.Browsable)
            DirContent.Children.Add(BandRow(s));
    }

    /// <summary>
    /// Opens the drawer to DrawerHeight with the directory or the keypad in it, or closes it; a
    /// closing drawer keeps its content until it has folded away. A directory that went stale
    /// while closed is rebuilt as it opens.
    /// </summary>
    void SyncDrawers()
    {
        var open = _vm.DirOpen || _vm.KeypadOpen;
        if (open)
        {
            DirDrawer.Visibility = _vm.DirOpen ? Visibility.Visible : Visibility.Collapsed;
            KeypadDrawer.Visibility = _vm.KeypadOpen ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_vm.DirOpen && _directoryStale) RefreshDirectory();
        var slide = new DoubleAnimationUsingKeyFrames { Duration = DrawerDuration };
        slide.KeyFrames.Add(new SplineDoubleKeyFrame(open ? DrawerHeight : 0, KeyTime.FromTimeSpan(DrawerDuration.TimeSpan), DrawerSpline));
        DrawerHost.BeginAnimation(HeightProperty, slide);
    }

    /// <summary>
    /// The spy square plays over the keypad while a secret code is asked for, and is cleared
    /// away when the prompt ends.
    /// </summary>
    void SyncSecretPrompt()
    {
        if (_vm.SecretPromptKhz is not null)
        {
            SpySquare.Visibility = Visibility.Visible;
            SpySquare.Begin();
        }
        else
        {
            SpySquare.Reset();
            SpySquare.Visibility = Visibility.Collapsed;
        }
    }

    UIElement SectionLabel(string text) => new SpacedText
    {
        Text = text,
        FontFamily = (FontFamily)FindResource("FontLabel"), FontWeight = FontWeights.SemiBold,
        FontSize = 9, Spacing = 0.16,
        Foreground = (Brush)FindResource("BrassTextBrush"),
        Margin = new Thickness(0, 8, 0, 6),
    };

    UIElement HeroCard(Station s)
    {
        // The station's screen accent for the readout chrome. Frozen: it's shared by the card.
        var accent = new SolidColorBrush(s.ScreenAccentColor);
        accent.Freeze();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var logo = new StationLogo { Width = 48, Height = 48, Radius = 8, Station = s,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(logo, 0); grid.Children.Add(logo);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var roleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
        roleRow.Children.Add(new FlameBadge { VerticalAlignment = VerticalAlignment.Center });
        // The station's suspension badge, when it has one.
        var badge = StationSuspensionPresentation.BadgeFor(s);
        if (badge.Label is { } badgeLabel && badge.BrushKey is { } badgeBrushKey)
        {
            roleRow.Children.Add(new SpacedText
            {
                Text = badgeLabel,
                FontFamily = (FontFamily)FindResource("FontLabel"), FontWeight = FontWeights.SemiBold,
                FontSize = 8, Spacing = 0.14,
                Foreground = (Brush)FindResource(badgeBrushKey),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }

        stack.Children.Add(roleRow);
        stack.Children.Add(new TextBlock { Text = s.Name, FontFamily = (FontFamily)FindResource("FontBody"), FontSize = 17, Foreground = (Brush)FindResource("ParchmentBrush") });
        stack.Children.Add(new SpacedText
        {
            // Callsign and frequency in mono, in the accent.
            Text = s.Call + " · " + s.DisplayFreq, FontFamily = new FontFamily("Courier New"), FontSize = 9, Spacing = 0.12, Foreground = accent,
        });
        Grid.SetColumn(stack, 1); grid.Children.Add(stack);

        var on = _vm.Current?.Khz == s.Khz;
        var tune = new Button { VerticalAlignment = VerticalAlignment.Center };
        if (on)
        {
            tune.Style = (Style)FindResource("GhostButtonStyle");
            tune.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 0x3A, 0xFF, 0x6A));
            tune.Padding = new Thickness(10, 5, 10, 5);
            tune.Content = new SpacedText { Text = "● TUNED", FontFamily = (FontFamily)FindResource("FontLabel"), FontWeight = FontWeights.SemiBold, FontSize = 9, Spacing = 0.12, Foreground = (Brush)FindResource("PowerGreenBrush") };
        }
        else
        {
            tune.Style = (Style)FindResource("CreamButtonStyle");
            tune.Content = "TUNE IN";
        }
        tune.Click += (_, _) => _vm.SetFreq(s.Khz); // Fires whether it's already on or not.
        Grid.SetColumn(tune, 2); grid.Children.Add(tune);

        return new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
            Background = new SolidColorBrush(Color.FromArgb(34, s.ScreenAccentColor.R, s.ScreenAccentColor.G, s.ScreenAccentColor.B)),
            BorderBrush = accent, BorderThickness = new Thickness(1),
            Child = grid,
        };
    }

    /// <summary>One of the four tiles after the hero card; a tile is a plain click-through the
    /// same as a band row (<see cref="BandRow"/>).</summary>
    UIElement RankTile(Station s)
    {
        var accent = new SolidColorBrush(s.ScreenAccentColor);
        accent.Freeze();

        var stack = new StackPanel { Margin = new Thickness(3) };
        stack.Children.Add(new StationLogo { Width = 32, Height = 32, Radius = 6, Station = s, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        stack.Children.Add(new TextBlock { Text = s.Name, FontFamily = (FontFamily)FindResource("FontBody"), FontSize = 11, Foreground = (Brush)FindResource("ParchmentBrush"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
        stack.Children.Add(new SpacedText
        {
            // Callsign and frequency in mono, a size below the hero card's.
            Text = s.Call + " · " + s.DisplayFreq, FontFamily = new FontFamily("Courier New"), FontSize = 8, Spacing = 0.12, Foreground = accent,
        });

        var tile = new Button { Style = (Style)FindResource("GhostButtonStyle"), Content = stack, Padding = new Thickness(2) };
        tile.Click += (_, _) => _vm.SetFreq(s.Khz);
        return tile;
    }

    /// <summary>One band row: 8px accent dot, name (11), callsign in brass and frequency in the
    /// station's accent — LED amber when it is the tuned station. Click tunes to it.</summary>
    UIElement BandRow(Station s)
    {
        var on = _vm.Current?.Khz == s.Khz;
        var accent = new SolidColorBrush(s.ScreenAccentColor);
        accent.Freeze();

        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identity = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        identity.Children.Add(new Rectangle { Width = 8, Height = 8, Fill = accent, VerticalAlignment = VerticalAlignment.Center });
        // A suspension badge's dot after the accent, when the station has one.
        var rowBadge = StationSuspensionPresentation.BadgeFor(s);
        if (rowBadge.BrushKey is { } rowBrushKey)
        {
            identity.Children.Add(new Ellipse
            {
                Width = 6, Height = 6,
                Fill = (Brush)FindResource(rowBrushKey),
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }

        Grid.SetColumn(identity, 0); grid.Children.Add(identity);

        var name = new TextBlock { Text = s.Name, FontFamily = (FontFamily)FindResource("FontBody"), FontSize = 11, Foreground = (Brush)FindResource("ParchmentBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1); grid.Children.Add(name);

        var call = new SpacedText { Text = s.Call, FontFamily = new FontFamily("Courier New"), FontSize = 9, Spacing = 0.12, Foreground = (Brush)FindResource("BrassTextBrush"), Margin = new Thickness(8, 0, 8, 0) };
        Grid.SetColumn(call, 2); grid.Children.Add(call);

        var freq = new SpacedText { Text = s.DisplayFreq, FontFamily = new FontFamily("Courier New"), FontSize = 9, Spacing = 0.12, Foreground = on ? (Brush)FindResource("LedAmberBrush") : accent };
        Grid.SetColumn(freq, 3); grid.Children.Add(freq);

        // The tuned row gets a cream wash at alpha 30 and a gold border; other rows stay
        // transparent.
        var row = new Button { Style = (Style)FindResource("GhostButtonStyle"), Content = grid, Background = on ? new SolidColorBrush(Color.FromArgb(30, 0xF2, 0xE6, 0xC8)) : Brushes.Transparent, BorderBrush = on ? (Brush)FindResource("GoldBrush") : Brushes.Transparent, Padding = new Thickness(6, 3, 6, 3) };
        row.Click += (_, _) => _vm.SetFreq(s.Khz);
        return row;
    }

    void OnScanBack(object sender, RoutedEventArgs e) => _vm.ScanPressed(-1);
    void OnScanFwd(object sender, RoutedEventArgs e) => _vm.ScanPressed(+1);
    /// <summary>
    /// The toggle flips itself when clicked; it is reset to the view-model's AutoScan so the two
    /// cannot drift apart.
    /// </summary>
    void OnAuto(object sender, RoutedEventArgs e) { _vm.ToggleAuto(); AutoBtn.IsChecked = _vm.AutoScan; }
    void OnSleep(object sender, RoutedEventArgs e) => _vm.CycleSleep();
    void OnMute(object sender, RoutedEventArgs e) => _vm.ToggleMute();
    void OnPower(object sender, RoutedEventArgs e) => _vm.TogglePower();
    void OnAbout(object sender, RoutedEventArgs e)
    {
        new AboutWindow
        {
            Owner = this,
        }.ShowDialog();
        ReleaseBadgeFocusAfterAMouseClick();
    }
    // Whether the badge was pressed with the mouse, so its focus can be released once the
    // dialog returns; a keyboard activation keeps its focus.
    bool _badgePressCameFromMouse;

    void OnBadgeMouseDown(object sender, MouseButtonEventArgs e) => _badgePressCameFromMouse = true;

    void OnBadgeKeyDown(object sender, KeyEventArgs e) => _badgePressCameFromMouse = false;
    void ReleaseBadgeFocusAfterAMouseClick()
    {
        if (!_badgePressCameFromMouse) return;
        _badgePressCameFromMouse = false;
        // The badge still holds keyboard focus after the mouse press that activated it.
        Keyboard.ClearFocus();
    }

    void OnAboutYou(object sender, RoutedEventArgs e)
    {
        var window = new AboutYouWindow(
            App.Api, App.Service, App.Settings, _vm.Stations.ToList(), _vm.Presets,
            _audio is null ? null : () => _audio.DisconnectAndReleaseAsync(TimeSpan.FromSeconds(2)))
        {
            Owner = this,
        };
        window.ShowDialog();
        ReleaseBadgeFocusAfterAMouseClick();
        if (!window.DataRemoved && !window.SignedOut) return;

        // Signed out or data removed: the session is over — tear the audio down and restart
        // into sign-in.
        _sessionOver = true;
        _connectedKhz = 0;
        _audio?.Disconnect();
        _presence?.Stop();
        _static?.SetActive(false);
        App.SaveWindowPlacement();
        App.RestartForSignIn(window.DataRemoved ? "data removed" : "logged out");
    }

    // ---- dashboard ↔ mini-bar ----------------------------------------------

    void OnMini(object sender, RoutedEventArgs e)
    {
        // The slot a position is saved to is chosen by _vm.Mini, so the save must come before the
        // flag flips.
        SaveWindowPosition();   // bank the outgoing surface's spot before SizeToContent reflows it
        _vm.Mini = !_vm.Mini;
        // Defer the restore to after the new SizeToContent layout has run, so ActualWidth/
        // ActualHeight (and thus the centre-and-off-screen-check) see the new size, not the old.
        Dispatcher.BeginInvoke(RestoreWindowPosition, DispatcherPriority.Loaded);
    }

    /// <summary>The mini-bar's ⏻ slot: applies a waiting update, otherwise toggles power.</summary>
    void OnMiniPowerOrUpdate(object sender, RoutedEventArgs e)
    {
        if (_vm.UpdateReady) _vm.ApplyUpdateCommand.Execute(null);
        else _vm.TogglePower();
    }

    // ---- mouse / gesture plumbing -------------------------------------------

    void OnVolumeDelta(object? sender, int units) { VolWheel.Value += units; _vm.ChangeVolume(units); }
    void OnTuneDelta(object? sender, int units) { TuneWheel.Value += units; _vm.Nudge(units); }
    void OnDialTune(object? sender, int khz) => _vm.SetFreq(khz);

    void OnCabinetDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    /// <summary>
    /// DragMove returns only after the button is released, so the position saved here is where the
    /// bar was dropped.
    /// </summary>
    void OnMiniDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) { DragMove(); SaveWindowPosition(); } }

    // On a frameless window this is the only movement there is — so where you drop either
    // surface is where it reopens, and switching between them lands back where you left each.
    /// <summary>
    /// Stamps the visible surface's current screen spot on the settings and saves them.
    /// </summary>
    internal void SaveWindowPosition()
    {
        // Fresh-launch / reset sentinel: no real position until one is assigned, so don't
        // let a stale sentinel window bounds poison the saved position.
        if (double.IsNaN(Left) || double.IsNaN(Top)) return;
        // Mid-logout: this frame is on its way down, its visual state must not land in the
        // store the logout is about to wipe.
        if (App.HandingOver) return;
        // The position is truncated to whole pixels, so -3.7 is stored as -3.
        var pos = new TunerSettings.WindowPosition { X = (int)Left, Y = (int)Top };
        if (_vm.Mini) App.Settings.Current.MiniPos = pos;
        else App.Settings.Current.MainPos = pos;
        App.Settings.Save();
    }

    void RestoreWindowPosition()
    {
        var pos = _vm.Mini ? App.Settings.Current.MiniPos : App.Settings.Current.MainPos;
        // A spot saved on a display that is no longer present falls back to centring on the work
        // area.
        if (pos is null || !IsOnAnyScreen(pos.X, pos.Y))
        {
            CentreOnWorkArea();
            return;
        }

        Left = pos.X;
        Top = pos.Y;
    }

    void CentreOnWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        var w = ActualWidth > 0 ? ActualWidth : Width;
        var h = ActualHeight > 0 ? ActualHeight : Height;
        // With no usable size yet the window is left where it is.
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;
        // For example, a 1920-wide work area and a 400-wide frame give Left = 760.
        Left = wa.Left + (wa.Width - w) / 2;
        Top = wa.Top + (wa.Height - h) / 2;
    }

    /// <summary>
    /// True when at least 80 px of the frame's width and 40 px of its height (or the whole
    /// frame, if smaller) lie on the virtual desktop, so a spot saved on a since-disconnected
    /// monitor is not restored. Falls back to 200×60 when the frame has no size yet.
    /// </summary>
    bool IsOnAnyScreen(double left, double top)
    {
        // Geometric rect math against the virtual desktop catches a saved spot entirely off the
        // displays still present, without guessing which monitor a window belongs to.
        var vLeft = SystemParameters.VirtualScreenLeft;
        var vTop = SystemParameters.VirtualScreenTop;
        var vRight = vLeft + SystemParameters.VirtualScreenWidth;
        var vBottom = vTop + SystemParameters.VirtualScreenHeight;

        var w = ActualWidth > 0 ? ActualWidth : Width;
        var h = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(w) || double.IsNaN(h)) { w = 200; h = 60; }

        // For example, on a desktop 0..1920 wide and a 300-wide frame: left 1800 leaves 1920 -
        // 1800 = 120 px, which is enough; left 1880 leaves 40 px, which is too little.
        var overlapW = Math.Min(left + w, vRight) - Math.Max(left, vLeft);
        var overlapH = Math.Min(top + h, vBottom) - Math.Max(top, vTop);
        // Taking the smaller of the limit and the frame size means a frame narrower than 80 px
        // must be fully on screen.
        return overlapW >= Math.Min(80, w) && overlapH >= Math.Min(40, h);
    }

    void FadeOutAndExit()
    {
        // State is persisted before the app instance is disposed, and the shutdown waits for the
        // 450 ms fade to finish.
        _vm.PersistNow();
        App.Instance?.Dispose();
        var fade = new DoubleAnimation { To = 0, Duration = new Duration(TimeSpan.FromMilliseconds(450)) };
        fade.Completed += (_, _) => Application.Current.Shutdown();
        BeginAnimation(OpacityProperty, fade);
    }

    // ---- keyboard -------------------------------------------------------------

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!_vm.On) return;
        // Keys typed into a text or password box belong to that box.
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox) return;
        if (_vm.SecretPromptKhz is not null) return;        // a spy-square code, not a keypad entry

        // While the keypad is open, digits go into its entry line. So D1 to D6 recall presets only
        // while it is closed.
        if (_vm.KeypadOpen)
        {
            // Digits and decimal point into the entry line; backspace and return are its own
            // ⌫ and TUNE keys. Main keyboard rows and the numpad alike.
            if (e.Key is >= Key.D0 and <= Key.D9) { _vm.KeyTap(((int)e.Key - (int)Key.D0).ToString()); e.Handled = true; return; }
            if (e.Key is >= Key.NumPad0 and <= Key.NumPad9) { _vm.KeyTap(((int)e.Key - (int)Key.NumPad0).ToString()); e.Handled = true; return; }
            if (e.Key is Key.OemPeriod or Key.Decimal) { _vm.KeyTap("."); e.Handled = true; return; }
            if (e.Key == Key.Back) { _vm.KeyTap("⌫"); e.Handled = true; return; }
            if (e.Key == Key.Enter) { _vm.KeyEnter(); e.Handled = true; return; }
        }

        switch (e.Key)
        {
            case Key.Right: _vm.Nudge(+1); e.Handled = true; break;
            case Key.Left: _vm.Nudge(-1); e.Handled = true; break;
            case Key.Up: _vm.ChangeVolume(+3); e.Handled = true; break;
            case Key.Down: _vm.ChangeVolume(-3); e.Handled = true; break;
            // Space on a focused button is left to that button, which lets a preset tile's own
            // hold work.
            case Key.Space when Keyboard.FocusedElement is not System.Windows.Controls.Primitives.ButtonBase:
                _vm.ToggleMute(); e.Handled = true; break;

            case >= Key.D1 and <= Key.D6:
                // D1 maps to slot 0 and D6 to slot 5.
                _vm.RecallPreset((int)e.Key - (int)Key.D1); e.Handled = true; break;
        }
    }
}

static class ObjectExtensions
{
    /// <summary>
    /// Runs an action on a value and returns that same value, so a call such as Freeze can be
    /// chained inside an object initializer expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> then) { then(value); return value; }
}
