using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using Tuner.Services;
using Tuner.Services.Api;
using Tuner.Services.Api.Generated;

namespace Tuner.Views;

/// <summary>
/// "Remove my data" — erase the user's account.
///
/// Verify by emailed code, then delete the account. The account isn't erased at
/// once: it's scheduled, and signing in again before then restores it. So this
/// says what was scheduled and says plainly that a sign-in will cancel it.
///
/// This computer is wiped as soon as the erasure <b>request</b> is accepted.
/// Refusals come back as <c>ACTIVE_SUBSCRIPTION</c> when billing still needs
/// ending in the Service Manager, and <c>OWNS_FREQUENCIES</c> when the account
/// still owns a frequency.
/// </summary>
public partial class RemoveDataWindow : Window
{
    private readonly FrequencyApiClient _api;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// This becomes true after the first successful code request. The primary button then erases
    /// instead of sending.
    /// </summary>
    private bool _codeSent;

    /// <summary>True once the server has accepted the erasure — the caller then signs out.</summary>
    public bool Removed { get; private set; }

    /// <summary>Where the user manages frequencies and subscriptions.</summary>
    private const string ManageUrl = "https://app.renvevo.example";

    public RemoveDataWindow(FrequencyApiClient api, ISettingsStore settings)
    {
        InitializeComponent();
        _api = api;
        _settings = settings;
    }

    private void OnDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private async void OnPrimary(object sender, RoutedEventArgs e)
    {
        // After a successful erasure the button reads SIGN OUT. Closing with Removed set leaves
        // the sign-out to the caller.
        if (Removed)
        {
            Close();
            return;
        }

        if (!_codeSent) await SendCodeAsync();
        else await EraseAsync();
    }

    private async void OnResend(object sender, RoutedEventArgs e) => await SendCodeAsync(resend: true);

    private async Task SendCodeAsync(bool resend = false)
    {
        // Cancel stays enabled while a code is requested. Only erasing locks every button.
        PrimaryBtn.IsEnabled = false;
        ResendBtn.IsEnabled = false;
        Status(resend ? "Sending a new code…" : "Sending…", error: false);
        try
        {
            await _api.RequestDeletionCodeAsync();
            _codeSent = true;
            CodeSection.Visibility = Visibility.Visible;
            PrimaryBtn.Content = "ERASE EVERYTHING";
            GraceNote.Text = "Enter the code we just emailed to your account address. This computer's copy is deleted straight away; the account is erased after a grace period, and we will show you the date.";
            if (resend) { CodeBox.Clear(); Status("We've sent a new code. The previous one no longer works.", error: false); }
            else Status("", error: false);
            CodeBox.Focus();
        }
        catch (FrequencyApiException fx)
        {
            // Any code not listed gets the generic wording. The real code goes to the log.
            var msg = fx.Code switch
            {
                "RATE_LIMITED" => "Too many requests. Wait a few minutes and try again.",
                "EMAIL_DELIVERY_FAILED" => "We couldn't send the email just now. Try again shortly.",
                _ => "We couldn't start the removal. Try again shortly.",
            };
            Status(msg, error: true);
            HlsAudioPlayer.Log($"remove data: deletion-code failed {fx.Code}: {fx.Message}");
        }
        catch (Exception ex)
        {
            // Every non-API failure is reported as a connection problem.
            Status("Can't reach RenveVo. Check your connection and try again.", error: true);
            HlsAudioPlayer.Log($"remove data: deletion-code failed: {ex.Message}");
        }
        finally
        {
            PrimaryBtn.IsEnabled = true;
            ResendBtn.IsEnabled = true;
        }
    }

    private async Task EraseAsync()
    {
        var code = CodeBox.Text.Trim();
        // Here the code must be exactly six characters.
        if (code.Length != 6) { Status("Enter the six digits from the email.", error: true); return; }

        PrimaryBtn.IsEnabled = false;
        CancelBtn.IsEnabled = false;
        ResendBtn.IsEnabled = false;
        Status("Erasing…", error: false);

        // Set once the request is accepted, so the finally block leaves the
        // erasure gate closed.
        bool accepted = false;
        // The gate goes up before the request is sent. The finally block lowers it only when the
        // server did not accept, so after acceptance it stays up.
        App.ErasureInFlight = true;

        try
        {
            var schedule = await _api.DeleteAccountAsync(code);
            // This is set straight after acceptance, before the wipe, so the gate stays up even if
            // the wipe or the receipt throws.
            accepted = true;
            Removed = true;
            // The schedule may be null. The log then shows empty values.
            HlsAudioPlayer.Log($"remove data: accepted; purgeAfter={schedule?.PurgeAfter} grace={schedule?.GraceDays}d");
            WipeLocal();
            ShowReceipt(schedule);
        }
        catch (FrequencyApiException fx) when (fx.Code == "OWNS_FREQUENCIES")
        {
            // The account still owns frequencies: name them and point to where
            // they can be managed instead of just refusing.
            CancelBtn.IsEnabled = true;
            PrimaryBtn.IsEnabled = true;
            ResendBtn.IsEnabled = true;
            // The buttons are re-enabled before the frequency lookup is awaited. ShowManageLink
            // must come after Status, because Status hides the link.
            Status(await OwnedFrequenciesMessageAsync(), error: true);
            ShowManageLink("MANAGE MY FREQUENCIES");
        }
        catch (FrequencyApiException fx) when (fx.Code == "ACTIVE_SUBSCRIPTION")
        {
            // A paying holder must cancel the subscription in the Service
            // Manager first, so this points there instead of just refusing.
            CancelBtn.IsEnabled = true;
            PrimaryBtn.IsEnabled = true;
            ResendBtn.IsEnabled = true;
            Status("This account has a live subscription. Cancel it in the RenveVo Service Manager at app.renvevo.example and try again once it has fully ended — removing your data never cancels billing for you.", error: true);
            ShowManageLink("MANAGE MY SUBSCRIPTION");
        }
        catch (FrequencyApiException fx) when (fx.Status == System.Net.HttpStatusCode.Unauthorized)
        {
            CancelBtn.IsEnabled = true;
            PrimaryBtn.IsEnabled = true;
            ResendBtn.IsEnabled = true;
            Status("That code isn't right, or it has expired. Check the email and try again.", error: true);
            HlsAudioPlayer.Log($"remove data: delete refused {fx.Code}: {fx.Message}");
        }
        catch (FrequencyApiException fx)
        {
            CancelBtn.IsEnabled = true;
            PrimaryBtn.IsEnabled = true;
            ResendBtn.IsEnabled = true;
            Status("RenveVo refused the removal. Try again shortly, or write to privacy@renvevo.example.", error: true);
            HlsAudioPlayer.Log($"remove data: delete refused {fx.Code}: {fx.Message}");
        }
        catch (Exception ex)
        {
            CancelBtn.IsEnabled = true;
            PrimaryBtn.IsEnabled = true;
            ResendBtn.IsEnabled = true;
            Status(accepted ? "RenveVo scheduled the erasure, but this computer's copy couldn't all be deleted." : "Can't reach RenveVo. Nothing was removed. Try again shortly.", error: true);
            HlsAudioPlayer.Log($"remove data: delete failed: {ex.Message}");
        }
        finally
        {
            // Only while nothing was accepted: otherwise the gate stays shut.
            if (!accepted)
                App.ErasureInFlight = false;
        }
    }

    /// <summary>
    /// The receipt: what was scheduled, with the date taken from the server
    /// rather than computed locally, and the plain statement that signing in
    /// cancels it.
    /// </summary>
    private void ShowReceipt(AccountDeletionSchedule? schedule)
    {
        // Cancel is hidden, so SIGN OUT is the only way out, and OnPrimary closes because Removed
        // is set.
        ConfirmSection.Visibility = Visibility.Collapsed;
        DoneSection.Visibility = Visibility.Visible;
        CancelBtn.Visibility = Visibility.Collapsed;
        PrimaryBtn.Content = "SIGN OUT";
        PrimaryBtn.IsEnabled = true;
        Status("", error: false);

        DoneText.Text = "Everything the Tuner stored on this computer has been deleted.";

        // The server's date, shown in local time; the grace period in days
        // when the date can't be read.
        string dateNote = "";
        if (schedule != null)
        {
            // RoundtripKind keeps the offset the server sent. If the date can't be parsed and
            // GraceDays is 30, the note reads " in 30 days". With no schedule or no usable value,
            // the sentence ends at "erasure".
            if (System.DateTimeOffset.TryParse(schedule.PurgeAfter, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var when))
            {
                dateNote = $" on {when.ToLocalTime():d MMMM yyyy}";
                // The day count is the server's GraceDays, not worked out from the parsed date.
                if (schedule.GraceDays > 0) dateNote += $" ({schedule.GraceDays} days from now)";
            }
            else if (schedule.GraceDays > 0)
                dateNote = $" in {schedule.GraceDays} days";
        }
        DoneGrace.Text =
            $"Your RenveVo account is scheduled for erasure{dateNote}. Until then, signing in again cancels the deletion and restores the account — so if you meant this, do not sign back in.\n\n" +
            "Tuner will now return to the sign-in screen.";
    }

    /// <summary>
    /// Name the frequencies the account still owns, so "delete them first" is
    /// something a user can act on. The service also returns frequencies the
    /// account is only a member of, so the ownership check is done here. When
    /// the list can't be read, the message goes without it.
    /// </summary>
    private async Task<string> OwnedFrequenciesMessageAsync()
    {
        try
        {
            var mine = await _api.GetMyFrequenciesAsync();
            // With no current user id, every listed frequency is treated as owned.
            var meId = _api.CurrentUser?.Id;
            // A null list leaves owned null, so the message below goes out without names.
            var owned = mine?.Where(f => meId == null || f.OwnerId == meId)
                             .Select(f => Core.BandPlan.Format(f.Khz) + " " + f.Name)
                             .ToList();
            if (owned is { Count: > 0 })
            {
                return "We have detected that you still own frequencies on RenveVo. Please transfer or delete them, then delete your personal data. Log into the RenveVo Service Manager at app.renvevo.example to manage your frequencies.\n\n" + string.Join("\n", owned);
            }

            return "We have detected that you still own frequencies on RenveVo. Please transfer or delete them, then delete your personal data. Log into the RenveVo Service Manager at app.renvevo.example to manage your frequencies.";
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log($"remove data: owned-frequency listing failed: {ex.Message}");
            return "We have detected that you still own frequencies on RenveVo. Please transfer or delete them, then delete your personal data. Log into the RenveVo Service Manager at app.renvevo.example to manage your frequencies.";
        }
    }

    private void WipeLocal()
    {
        _api.DropSession();
        _settings.Delete();
    }

    private void ShowManageLink(string label)
    {
        ManageBtn.Content = label;
        ManageBtn.Visibility = Visibility.Visible;
    }

    private void OnManage(object? sender, RoutedEventArgs e)
    {
        // The window closes with Removed still false, so no sign-out follows.
        Browser.Open(ManageUrl, "remove data");
        Close();
    }

    private void Status(string text, bool error)
    {
        // Every status change hides the manage button, so a link from an earlier refusal never
        // outlives it.
        ManageBtn.Visibility = Visibility.Collapsed;
        StatusText.Text = text;
        StatusText.Foreground = error ? (System.Windows.Media.Brush)FindResource("PanelErrorBrush") : (System.Windows.Media.Brush)FindResource("CreamTextBrush");
        // Empty text collapses the status line instead of leaving a blank gap.
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
