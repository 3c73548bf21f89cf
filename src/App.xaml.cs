using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Tuner.Services;
using Tuner.Services.Api;
using Tuner.ViewModels;
using Tuner.Views;

namespace Tuner;

public partial class App : Application
{
    public static ISettingsStore Settings { get; private set; } = null!;

    public static IFrequencyService Service { get; private set; } = null!;

    /// <summary>The control plane. Tuner is HTTP-only: there is no local service.</summary>
    public static FrequencyApiClient? Api { get; private set; }

    public static UpdateCoordinator? Updates { get; private set; }

    /// <summary>
    /// The single-instance guard, held for the whole process.
    /// </summary>
    public static Services.SingleInstance? Instance { get; internal set; }

    // A failure before the main window exists would otherwise be swallowed and the app would never open.
    // Each handler reports the failure; startup failures also shut down.

    protected override async void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        try
        {
            await StartAsync(e);
        }
        catch (Exception ex)
        {
            Fail("starting up", ex);
        }
    }

    private async Task StartAsync(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered before anything else so a later instance's activation reaches this process.
        Instance?.ListenForActivation(() =>
            Dispatcher.BeginInvoke(BringExistingWindowToFront));

        AssetLibrary.ApplySkin(Resources);

        Settings = new JsonSettingsStore();

        // One control-plane client for the whole app; the live service, the session and updates all use it.
        Api = new FrequencyApiClient(Settings);

        // Why the previous process was ended by the control plane, when it said so.
        var endedBecause = SessionEndNotice.FromArgs(e.Args);
        // The detail is appended only when Clean returns a value.
        if (endedBecause is { } ended)
            HlsAudioPlayer.Log($"launched after a session ended: {ended.Reason}"
                               + (SessionEndNotice.Clean(ended.Detail) is { } endDetail ? $" — {endDetail}" : ""));

        // First run and token expiry both land in the sign-in window; a session already on hand is just
        // refreshed.
        // --mock runs the radio on the offline simulator: no control plane, sign-in or updates.
        var service = Array.Exists(e.Args, arg => arg == "--mock")
            ? new MockFrequencyService()
            : await ResolveServiceAsync(Api, endedBecause);
        if (service is null)
        {
            Shutdown();
            return;
        }

        Service = service;

        // Updates stays null for other services, so the Start and Stop calls below are skipped.
        if (Service is HttpFrequencyService)
        {
            Updates = new UpdateCoordinator(Api);
            // A non-null first element means a mandatory update. The dialog is modal and the app
            // exits without opening the main window.
            if (await Updates.CheckAtStartupAsync() is ({ } mandatory, _))
            {
                new UpdateWindow(mandatory, mandatory: true, UpdateService.CurrentVersion, 0).ShowDialog();
                Shutdown();
                return;
            }
        }

        var vm = new TunerViewModel(Service, Settings, Updates);
        var window = new MainWindow(vm);
        MainWindow = window;
        window.Show();
        if (Array.Exists(e.Args, arg => arg == "--relaunched"))
        {
            // A relaunch by the updater was started by the user, so it takes the foreground.
            HlsAudioPlayer.Log("relaunched by update: taking the foreground");
            RaiseToForeground(window);
        }
        // An activation that came in before any window existed is raised now.
        if (activationPending) BringExistingWindowToFront();
        Updates?.Start(Service);
        // From here on, closing the main window ends the app even if other windows are still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        await vm.InitializeAsync();
    }

    // Set when an activation arrives before any window exists; honoured once the main window is shown.
    private static bool activationPending;

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled stops WPF from ending the process before Fail can report
        // it and shut down.
        e.Handled = true;
        Fail("running", e.Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marking the exception observed keeps it from ending the process.
        e.SetObserved();
        // Log rather than crash.
        HlsAudioPlayer.Log("unobserved task exception: " + HlsAudioPlayer.Redact(e.Exception.GetBaseException().ToString()));
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
        HlsAudioPlayer.Log("fatal (background thread): "
                           + HlsAudioPlayer.Redact(e.ExceptionObject as Exception is { } ex ? ex.ToString() : "unknown"));

    private static void Fail(string what, Exception ex)
    {
        // Each step has its own try, so a failing log or message box cannot stop the shutdown.
        try { HlsAudioPlayer.Log($"fatal while {what}: " + HlsAudioPlayer.Redact(ex.ToString())); } catch { /* the log is best-effort */ }
        try
        {
            MessageBox.Show(
                $"Tuner hit a problem while {what} and has to close.\n\n{ex.GetType().Name}: {ex.Message}\n\n" +
                $"Details were written to:\n{Path.Combine(LocalData.LogDirectory, "audio.log")}",
                "Tuner", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { /* no UI context — nothing more to show */ }

        try
        {
            Current?.Shutdown();
        }
        catch
        {
            // If Shutdown itself throws, exit code 1 still forces the process down.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Disposes the live service, with a two-second ceiling so a hung teardown cannot block the exit.
    /// <para>
    /// DisposeAsync is started off the calling thread, so a synchronous wait here does not block its
    /// continuations.
    /// </para>
    /// </summary>
    private static void QuiesceService()
    {
        // A service that is not IAsyncDisposable needs no teardown.
        if (Service is not IAsyncDisposable disposable) return;
        try
        {
            // The wait blocks the calling thread, so DisposeAsync must not need it. A failure
            // inside DisposeAsync comes out of Wait as an AggregateException and is caught below.
            if (!Task.Run(async () => await disposable.DisposeAsync()).Wait(TimeSpan.FromSeconds(2)))
                HlsAudioPlayer.Log("shutdown: service teardown timed out - exiting anyway");
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log("shutdown: service teardown failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Refreshes the persisted session, or falls back to the sign-in window.
    /// </summary>
    private static async Task<IFrequencyService?> ResolveServiceAsync(FrequencyApiClient api, SessionEnd? endedBecause = null)
    {
        try
        {
            // With no saved session, the network is skipped and sign-in opens straight away.
            var outcome = api.HasSession ? await api.RefreshAsync() : RefreshOutcome.SessionGone;
            if (outcome == RefreshOutcome.Refreshed)
                return new HttpFrequencyService(api);

            // Sign-in is not offered here, so the stored credential is not replaced. Startup ends
            // after the notice.
            if (outcome == RefreshOutcome.KeepAndRetry)
            {
                HlsAudioPlayer.Log("startup: the control plane refused the token refresh — the credential is kept");
                ShowUnreachableNotice();
                return null;
            }

            // First run and token expiry land in the sign-in window, told why the last session ended.
            var login = new LoginWindow(api, endedBecause is { } gone ? SessionEndNotice.Describe(gone) : null);
            // Cancelling or closing the dialog without signing in returns null, and the caller
            // shuts down.
            return login.ShowDialog() == true && login.SignedIn ? new HttpFrequencyService(api) : null;
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"startup: control plane unreachable — {ex.GetType().Name} {ex.Message}");
            ShowUnreachableNotice();
            return null;
        }
    }

    private static void ShowUnreachableNotice() =>
        MessageBox.Show("Tuner can't reach Frequency Talk.\n\nCheck your internet connection and try again.",
                        "Tuner", MessageBoxButton.OK, MessageBoxImage.Warning);

    private static bool restarting;

    /// <summary>
    /// True while the process is ending because it is about to be replaced by a restarted successor.
    /// </summary>
    public static bool HandingOver => restarting;

    /// <summary>
    /// True while data is being erased and the process has not yet gone away.
    /// </summary>
    public static bool ErasureInFlight { get; set; }

    /// <summary>
    /// True while a sign-out is in progress.
    /// </summary>
    public static bool SignOutInFlight { get; set; }

    /// <summary>
    /// Exits and relaunches the app into the sign-in window.
    /// </summary>
    public static void RestartForSignIn(string why = "data removed", string[]? successorArgs = null)
    {
        // Set before Shutdown so that OnExit skips the settings save, the service teardown and the
        // staged update for this handover.
        restarting = true;
        HlsAudioPlayer.Log(why + ": restarting into sign-in");
        // The guard is released before the successor starts, so the successor does not find it
        // still held.
        Instance?.Dispose();
        QuiesceService();
        try
        {
            var exePath = Environment.ProcessPath;
            if (exePath is not null)
            {
                var start = new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = false };
                foreach (var arg in successorArgs ?? [])
                    start.ArgumentList.Add(arg);
                System.Diagnostics.Process.Start(start);
            }
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log("restart after removal failed: " + ex.Message);
        }
        // Runs even when the launch failed, so this process ends either way.
        Current.Shutdown();
    }

    /// <summary>
    /// Persists the main window's current location into the settings so the next launch opens where this
    /// one was left.
    /// </summary>
    public static void SaveWindowPlacement()
    {
        var app = Current;
        if (app is null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the position is saved before the caller continues.
            app.Dispatcher.Invoke(SaveWindowPlacement);
            return;
        }
        if (app.MainWindow is MainWindow window)
            window.SaveWindowPosition();
    }

    /// <summary>
    /// Raises and focuses the tuner when a second instance launches.
    /// </summary>
    private static void BringExistingWindowToFront()
    {
        if (Current is null) return;

        // Raise the most recently opened loaded, visible window, falling back to the main window.
        Window? target = null;
        foreach (Window window in Current.Windows)
        {
            if (window.IsLoaded && window.IsVisible)
                target = window;
        }
        target ??= Current.MainWindow;

        // No window yet: remember the request and raise as soon as the main window exists.
        if (target is null)
        {
            activationPending = true;
            return;
        }
        // Cleared so that a raise already done here is not repeated after the main window is
        // shown.
        activationPending = false;
        RaiseToForeground(target);
    }

    /// <summary>
    /// Raises and focuses one window. When taking the foreground directly fails, a Topmost cycle is the
    /// fallback.
    /// </summary>
    private static void RaiseToForeground(Window window)
    {
        // A minimized window stays minimized when activated, so it is restored first.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        if (!window.IsVisible)
            window.Show();

        window.Activate();

        if (!SingleInstance.TrySetForeground(new System.Windows.Interop.WindowInteropHelper(window).Handle))
        {
            // Switching Topmost on and back off lifts the window to the top of the z-order and
            // keeps its own Topmost setting.
            var wasTopmost = window.Topmost;
            window.Topmost = true;
            window.Topmost = wasTopmost;
        }

        // Keyboard focus last: activation can leave it where it was.
        window.Focus();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A handover skips the save, so this process does not write settings after its successor
        // has been launched.
        if (!restarting)
        {
            // An instance whose guard was released must not overwrite the settings.
            if (Instance?.IsReleased != true)
                Settings?.Save();
        }

        Updates?.Stop();

        // A handover has already quiesced the service in RestartForSignIn, so it is not disposed
        // twice.
        if (!restarting) QuiesceService();
        // Only a plain exit applies a staged update. A restart leaves it in place.
        if (!restarting)
            Updates?.ApplyOnExitIfStaged();

        base.OnExit(e);
    }
}
