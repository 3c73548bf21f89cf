using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Tuner.Core;
using Tuner.Models;
using Tuner.Services;
using Tuner.Services.Api;
using Tuner.Services.Api.Generated;

namespace Tuner.Views;

/// <summary>One line of the personal-data review: what the service holds, and the value.</summary>
public sealed record PersonalDataRow(string Label, string Value);

/// <summary>
///     What RenveVo holds about this person, which is the account and its presets, and what is held on this
///     computer.
/// </summary>
public partial class AboutYouWindow : Window
{
    private readonly FrequencyApiClient? _api;
    private readonly IFrequencyService? _service;
    private readonly ISettingsStore _settings;
    private readonly IReadOnlyList<Station> _stations;
    private readonly int?[] _presets;
    private readonly Func<Task>? _handBackStream;

    public AboutYouWindow(FrequencyApiClient? api,
                          IFrequencyService? service,
                          ISettingsStore settings,
                          IReadOnlyList<Station> stations,
                          int?[] presets,
                          Func<Task>? handBackStream = null)
    {
        _api = api;
        _service = service;
        _settings = settings;
        _stations = stations;
        _presets = presets;
        _handBackStream = handBackStream;

        InitializeComponent();

        ShowLocal();
        ShowPresets();

        // Placeholder until the fetch started on Loaded replaces it.
        AccountRows.ItemsSource = new[] { new PersonalDataRow("", "Reading from RenveVo…") };
        // The fetch waits for Loaded so the window appears first. LoadAccountAsync catches its own
        // failures, so this async lambda does not throw.
        Loaded += async (_, _) => await LoadAccountAsync();

        // A service that cannot erase accounts over the API says so rather than promising a deletion
        // it cannot perform.
        if (_service is HttpFrequencyService { HasAccountDeletion: false })
        {
            RemoveBtn.IsEnabled = false;
            RemoveBlockedNote.Visibility = Visibility.Visible;
            RemoveBlockedNote.Text =
                "This RenveVo service does not yet support erasing an account from an app. Write to " +
                "privacy@radio-service.example and it will be done for you.";
        }
        else if (_service is not HttpFrequencyService)
        {
            // Any other kind of service: removing the data is not offered.
            RemoveBtn.IsEnabled = false;
        }

        // Signing out revokes a server session, so it is disabled where there is none.
        if (_api == null || _service is not HttpFrequencyService)
        {
            LogOutBtn.IsEnabled = false;
            LogOutBtn.ToolTip = "You are not signed in to RenveVo on this computer.";
        }
    }

    public bool DataRemoved { get; private set; }

    public bool SignedOut { get; private set; }

    private async Task LoadAccountAsync()
    {
        if (_api == null)
        {
            AccountRows.ItemsSource = new[] { new PersonalDataRow("", "Not signed in.") };
            return;
        }

        try
        {
            var me = await _api.GetMeAsync();
            // A null profile reads the same as having no client.
            if (me == null)
            {
                AccountRows.ItemsSource = new[] { new PersonalDataRow("", "Not signed in.") };
                return;
            }

            AccountRows.ItemsSource = AccountRowsFor(me);
        }
        catch (Exception ex)
        {
            // Any failure shows a single line instead of the rows, so the window stays usable
            // offline.
            HlsAudioPlayer.Log("about you: account fetch failed: " + ex.Message);
            AccountRows.ItemsSource = new[] { new PersonalDataRow("", "Couldn't reach RenveVo just now.") };
        }
    }

    /// <summary>
    ///     The account rows: email, callsign when there is one, display name, station ID, member since.
    /// </summary>
    public static List<PersonalDataRow> AccountRowsFor(UserProfile me)
    {
        var rows = new List<PersonalDataRow>
        {
            new("Email", me.Email)
        };

        // The callsign row appears only when the handle is not blank. Display name and station ID
        // always get a row.
        if (!string.IsNullOrWhiteSpace(me.Handle))
            rows.Add(new PersonalDataRow("Callsign", me.Handle));

        rows.Add(new PersonalDataRow("Display name", me.DisplayName));
        rows.Add(new PersonalDataRow("Station ID", me.StationId));
        // Shown in local time, as day, full month name and four-digit year.
        rows.Add(new PersonalDataRow("Member since", me.CreatedAt.ToLocalTime().ToString("d MMMM yyyy")));

        return rows;
    }

    private void ShowPresets()
    {
        // Where the presets are held, then one line per preset.
        var remote = _service is HttpFrequencyService { HasFavorites: true };
        PresetsNote.Text = remote
            ? "Held by RenveVo, on your account — the same six appear in every app you sign into."
            : "Held on this computer only; this service does not store presets on your account.";

        var rows = new List<PersonalDataRow>();
        for (var i = 0; i < _presets.Length; i++)
        {
            // Empty slots are skipped but keep their number, so a lone filled third slot shows as
            // "Preset 3".
            if (_presets[i] is not { } khz)
                continue;
            rows.Add(new PersonalDataRow($"Preset {i + 1}", Describe(khz)));
        }

        if (rows.Count == 0)
            rows.Add(new PersonalDataRow("", "No presets set."));

        PresetRows.ItemsSource = rows;
    }

    /// <summary>The frequency and the station's name, or the bare frequency when the catalogue has no name for it.</summary>
    private string Describe(int khz)
    {
        var frequency = BandPlan.Format(khz);
        // The first catalogue entry with the same kHz supplies the name.
        foreach (var s in _stations)
            if (s.Khz == khz)
                return frequency + " — " + s.Name;
        return frequency;
    }

    private void OnOpenSettingsFolder(object sender, RoutedEventArgs e)
    {
        // the file itself when it is there, otherwise the folder that will hold it
        var file = _settings.FilePath;
        try
        {
            if (File.Exists(file))
            {
                // /select opens Explorer with the file highlighted. The quotes keep paths with
                // spaces intact.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
                return;
            }

            var folder = Path.GetDirectoryName(file);
            // If neither the file nor its folder exists, nothing opens.
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log("about you: reveal settings.json failed: " + ex.Message);
        }
    }

    private void ShowLocal()
    {
        // This is a snapshot taken once, at construction, and is not refreshed while the window is
        // open.
        var s = _settings.Current;
        LocalPath.Text = _settings.FilePath;

        // One line per field.
        var rows = new List<PersonalDataRow>
        {
            new("Sign-in email", string.IsNullOrWhiteSpace(s.Email) ? "—" : s.Email),
            new("Sign-in token", string.IsNullOrEmpty(s.RefreshToken)
                ? "None — you are not signed in on this computer"
                : "Held, so the radio opens without asking you to sign in again"),
            new("Install ID", string.IsNullOrEmpty(s.DeviceId) ? "—" : s.DeviceId),
            new("Dial position", BandPlan.Format(s.Freq)),
            new("Last station", s.LastStationKhz is { } ls ? Describe(ls) : "—"),
            new("Volume", $"{s.Vol}%"),
            new("Presets", PresetNumbers(s.Presets)),
            new("Cabinet position", Position(s.MainPos)),
            new("Mini bar position", Position(s.MiniPos)),
            new("Compact mode", s.Mini ? "On" : "Off"),
            new("Always on top", s.Pinned ? "On" : "Off"),
            new("Service", s.ControlPlaneUrl)
        };
        LocalRows.ItemsSource = rows;
    }

    private static string PresetNumbers(int?[]? presets)
    {
        if (presets == null)
            return "—";
        // Only filled slots are listed, without their slot numbers. All-empty gives "—".
        var filled = presets.Where(p => p is not null).Select(p => BandPlan.Format(p!.Value)).ToList();
        return filled.Count > 0 ? string.Join(", ", filled) : "—";
    }

    private static string Position(TunerSettings.WindowPosition? p) =>
        p == null ? "Not yet moved" : $"{p.X}, {p.Y}";

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // Remove can be enabled while there is no client. In that case the click does nothing.
        if (_api == null) return;
        var confirm = new RemoveDataWindow(_api, _settings) { Owner = this };
        confirm.ShowDialog();
        // DataRemoved is set only when the confirmation dialog reports the removal was done. The
        // owner reads it after this window closes.
        if (!confirm.Removed) return;
        DataRemoved = true;
        Close();
    }

    /// <summary>
    ///     Hands the stream back, revokes this device's session on the server and clears the sign-in from the
    ///     local settings, then closes. Remove stays the only action that deletes the account itself.
    /// </summary>
    private async void OnLogOut(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "Log out of RenveVo on this computer?\n\n" +
            "You will need a new emailed code to sign back in. Nothing is deleted: your account " +
            "stays as it is, and your presets stay on it.",
            "Log out", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        // Both buttons stay off from here on, so neither can fire again during the awaits below.
        LogOutBtn.IsEnabled = false;
        RemoveBtn.IsEnabled = false;

        // The stream is handed back first, while the session still lives. A hand-back that fails must
        // not block the sign-out.
        if (_handBackStream != null)
        {
            try
            {
                await _handBackStream();
            }
            catch (Exception ex)
            {
                HlsAudioPlayer.Log("log out: handing the stream back failed (" + ex.Message + ")");
            }
        }

        App.SignOutInFlight = true;

        if (_api != null)
            try
            {
            // The current session is the one the server marks as such.
            var sessions = await _api.GetSessionsAsync();
            // Only a row the server marks current is revoked. Without one, other sessions are left
            // alone.
            var current = sessions?.FirstOrDefault(s => s.Current);
            if (current != null)
            {
                await _api.RevokeSessionAsync(current.Id);
                HlsAudioPlayer.Log("log out: session revoked on the server");
            }
            else
            {
                HlsAudioPlayer.Log("log out: no session row marked current; local sign-out only");
            }
            }
            catch (Exception ex)
            {
                // Fall back to a local-only sign-out rather than trapping the user in a window that will not close.
                HlsAudioPlayer.Log($"log out: revoke failed ({ex.Message}); local sign-out only");
            }

        // The local sign-out runs whether the revoke succeeded, failed or was skipped.
        _api?.DropSession();
        _settings.Current.ForgetSession();
        // Saved straight away, so the next start finds no token and asks for a new sign-in.
        _settings.Save();

        // Read by the owner after Close, the same way as DataRemoved.
        SignedOut = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
