/*
 * Shows an update prompt that either offers an optional update or, when mandatory, hides the Later
 * button and can count down a grace period before starting the update itself. The countdown, the
 * Update button and the Later button each stop the timer first, so a pending tick cannot start a
 * second update. OnUpdate awaits the service's apply-and-restart. A failure re-enables the buttons
 * so the user can retry or dismiss the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Tuner.Services;

namespace Tuner.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateService _update;
    private readonly bool _mandatory;
    /// <summary>
    /// Null unless the window is mandatory with a positive grace period, hence the ?. calls.
    /// </summary>
    private readonly DispatcherTimer? _graceTimer;
    private int _secondsLeft;

    public UpdateWindow(UpdateService update, bool mandatory, string currentVersion, int graceSeconds = 0)
    {
        _update = update;
        _mandatory = mandatory;
        InitializeComponent();
        if (mandatory)
        {
            TitleText.Text = "Update required";
            BodyText.Text = $"Your Tuner ({currentVersion}) is no longer supported by RenveVo. Update now to keep listening.";
            LaterBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            BodyText.Text = $"A newer Tuner is available — you're on {currentVersion}. Update now, or later from the next launch.";
        }

        if (mandatory && graceSeconds > 0)
        {
            _secondsLeft = graceSeconds;
            StatusText.Visibility = Visibility.Visible;
            ShowCountdown();
            _graceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _graceTimer.Tick += OnGraceTick;
            _graceTimer.Start();
        }
    }

    private void ShowCountdown()
    {
        StatusText.Text = $"Restarting in {_secondsLeft}s…";
    }

    private void OnGraceTick(object? sender, EventArgs e)
    {
        // Pre-decrement: with graceSeconds 3, the window first shows 3s, the ticks then show 2s
        // and 1s, and the third tick reaches 0 and starts the update.
        if (--_secondsLeft <= 0)
        {
            _graceTimer?.Stop();
            OnUpdate(this, new RoutedEventArgs());
            return;
        }
        ShowCountdown();
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        _graceTimer?.Stop();
        UpdateBtn.IsEnabled = false;
        LaterBtn.IsEnabled = false;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "Downloading update…";
        try
        {
            await _update.ApplyAndRestartAsync();
            // If the await returns normally, the status reads nothing to apply. Only an optional
            // window then closes with a false result; a mandatory one stays open.
            StatusText.Text = "Nothing to apply.";
            if (!_mandatory) { DialogResult = false; Close(); }
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"update apply failed: {HlsAudioPlayer.Redact(ex.ToString())}");
            StatusText.Text = "Update failed. Please try again later.";
            UpdateBtn.IsEnabled = true;
            // Made visible even in mandatory mode, so after a failure a mandatory window also
            // gains a way to be dismissed.
            LaterBtn.Visibility = Visibility.Visible;
            LaterBtn.IsEnabled = true;
        }
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        _graceTimer?.Stop();
        DialogResult = false;
        Close();
    }
}
