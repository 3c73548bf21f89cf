using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using Tuner.Services;
using Tuner.Services.Api;
using Tuner.Services.Api.Generated;

namespace Tuner.Views;

/// <summary>
/// The sign-in screen. The user can have a 6-digit code emailed, or sign in
/// with a <b>passkey</b>.
///
/// <para>The PASSKEY link needs the email typed first, because the server's
/// passkey options are per-user. Nothing is pre-filled from a previous
/// account.</para>
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// _codeSent switches the primary button from sending a code to verifying one. _needsSignup
    /// stays true once the server has asked for signup, so later verifies send the callsign and
    /// display name.
    /// </summary>
    private readonly FrequencyApiClient _api;
    private bool _codeSent, _needsSignup;

    /// <summary>True once the user has signed in.</summary>
    public bool SignedIn { get; private set; }

    public LoginWindow(FrequencyApiClient api, string? notice = null)
    {
        InitializeComponent();
        _api = api;

        // Say *why* the app needs to sign in, instead of showing a bare login.
        if (!string.IsNullOrWhiteSpace(notice))
        {
            NoticeText.Text = notice;
            Notice.Visibility = Visibility.Visible;
        }

        // Check up front rather than waiting for someone to click the link and
        // get refused: hide the passkey option where the platform can't offer it.
        if (!WebAuthnInterop.IsAvailable()) PasskeyRow.Visibility = Visibility.Collapsed;

        // An in-flight OS prompt must not outlive this window.
        Closed += (_, _) => WebAuthnInterop.CancelActivePrompt();
        // Focus is set on Loaded because the text box can't take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => EmailBox.Focus();
    }

    /// <summary>
    /// The window has no title bar, so dragging anywhere on its surface moves it. DragMove throws
    /// unless the left button is down, hence the check.
    /// </summary>
    private void OnDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private async void OnPrimary(object sender, RoutedEventArgs e)
    {
        // One button serves both steps, chosen by whether a code has gone out.
        if (!_codeSent) await SendCodeAsync();
        else await VerifyAsync();
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        // A new code invalidates the one sent before it.
        await SendCodeAsync(resend: true);
    }

    private async Task SendCodeAsync(bool resend = false)
    {
        var email = EmailBox.Text.Trim();
        // This catches only empty or obviously malformed input before a request is made. The
        // server decides what counts as a valid address.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            ShowStatus("Enter a valid email address.");
            return;
        }

        SetBusy(true, "Sending…");
        try
        {
            await _api.RequestCodeAsync(email);
            // This is set only after the request succeeds. A failed send leaves the finally block
            // restoring "SEND CODE" instead of "SIGN IN".
            _codeSent = true;
            CodeSection.Visibility = Visibility.Visible;
            PrimaryBtn.Content = "SIGN IN";
            // During signup the welcome text stays, so a resend doesn't overwrite it.
            if (!_needsSignup) Intro.Text = $"We emailed a 6-digit code to {email}. Enter it below.";
            if (resend)
            {
                // The old code no longer works, so leaving it in the box would only cause a
                // rejected verify.
                CodeBox.Clear();
                ShowStatus("We've sent a new code. The previous one no longer works.", error: false);
            }
            else HideStatus();
            CodeBox.Focus();
        }
        catch (Exception ex) { ShowStatus(Describe(ex)); }
        finally { SetBusy(false, _codeSent ? "SIGN IN" : "SEND CODE"); }
    }

    private async Task VerifyAsync()
    {
        var email = EmailBox.Text.Trim();
        var code = CodeBox.Text.Trim();
        // Short codes are refused here without a round trip. Anything of six or more characters
        // goes to the server.
        if (code.Length < 6)
        {
            ShowStatus("Enter the 6-digit code from your email.");
            return;
        }

        // For existing accounts both values are null, so only the email and code are sent.
        var handle = _needsSignup ? HandleBox.Text.Trim() : null;
        var displayName = _needsSignup ? DisplayNameBox.Text.Trim() : null;
        if (_needsSignup && (string.IsNullOrWhiteSpace(handle) || string.IsNullOrWhiteSpace(displayName)))
        {
            ShowStatus("First sign-in needs a callsign (e.g. VIPER-2) and a display name.");
            return;
        }

        SetBusy(true, "Signing in…");
        try
        {
            var session = await _api.VerifyCodeAsync(email, code, handle, displayName);
            CompleteSignIn(session);
        }
        catch (FrequencyApiException ex) when (ex.Code == "SIGNUP_REQUIRED")
        {
            // New here: the account needs a callsign. Ask for it and resubmit
            // with the same code.
            _needsSignup = true;
            // From here on, the signup fields stay visible for every later attempt in this window.
            SignupSection.Visibility = Visibility.Visible;
            Intro.Text = "Welcome! Pick a callsign and display name to finish signing up.";
            ShowStatus("This email is new here — add a callsign and display name.");
            HandleBox.Focus();
        }
        catch (Exception ex) { ShowStatus(Describe(ex)); }
        finally { SetBusy(false, "SIGN IN"); }
    }

    /// <summary>
    /// Close on a session the server has accepted. When the session says this
    /// sign-in cancelled a pending deletion, say so out loud rather than leaving
    /// the user to find out when the erasure doesn't happen.
    /// </summary>
    private void CompleteSignIn(AuthSession session)
    {
        // DeletionCancelled is nullable, and null counts as nothing cancelled.
        if (session.DeletionCancelled == true)
        {
            MessageBox.Show(this,
                "Your account was scheduled for deletion, and signing in has cancelled it.\n\n" +
                "Your account and its data are being kept. If you still want them removed, open About You from the radio and choose REMOVE MY DATA again.",
                "Deletion cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // SignedIn is set before DialogResult, so the caller of ShowDialog already sees it when
        // the call returns.
        SignedIn = true;
        DialogResult = true;
        Close();
    }

    // ── Passkeys ───────────────────────────────────────────────────────
    //
    // Handled here rather than in the API client: the OS prompt needs this
    // window for its owner handle.

    private async void OnPasskey(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            ShowStatus("Enter your email address first — the passkey prompt needs to know whose to ask for.");
            return;
        }

        // Captured before SetBusy, so the button gets back whatever label it had.
        string restoreLabel = (string)PrimaryBtn.Content;
        // The busy state keeps the current label. Only the controls are disabled while the OS
        // prompt is up.
        SetBusy(true, restoreLabel);
        try
        {
            // 1. Ask the server for the options and turn them into a challenge.
            (string userId, JsonElement requestOptions) options = await _api.PasskeyLoginOptionsAsync(email);
            var challenge = PasskeyCeremony.Parse(options.userId, options.requestOptions);
            byte[] clientDataJson = PasskeyCeremony.BuildClientDataJson(challenge);

            // 2. The OS dialog, kept off the UI thread; the owner handle parents
            //    the prompt to this window.
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The window handle is read on the UI thread first. The background task captures only
            // the plain value.
            PasskeyPromptResult result = await Task.Run(() =>
                WebAuthnInterop.PromptForAssertion(
                    hwnd, challenge.RpId, clientDataJson,
                    challenge.UserVerification, challenge.TimeoutMs, challenge.AllowCredentialIds));
            // Only these three outcomes stop here. Any other outcome goes on to the server step
            // with result.Assertion.
            switch (result.Outcome)
            {
                case PasskeyPromptOutcome.Cancelled:
                    // 3a. User dismissed the dialog: nothing more to say here.
                    HideStatus();
                    return;
                case PasskeyPromptOutcome.NoCredential:
                    ShowStatus("No passkey for that email is available on this device. Use the emailed code instead.");
                    return;
                case PasskeyPromptOutcome.Failed:
                    HlsAudioPlayer.Log("passkey: OS ceremony failed — " + result.ErrorName);
                    ShowStatus("The passkey prompt failed. Use the emailed code instead.");
                    return;
            }

            // 3. Answer on the server, with the challenge's own user id.
            JsonObject responseBody = PasskeyCeremony.BuildAuthenticationResponse(clientDataJson, result.Assertion);
            // The user id comes from the server's own challenge, not from anything held locally.
            AuthSession session = await _api.PasskeyLoginVerifyAsync(email, challenge.UserId, responseBody);

            HlsAudioPlayer.Log("passkey: signed in");
            CompleteSignIn(session);
        }
        catch (FrequencyApiException ex) when (ex.Status == System.Net.HttpStatusCode.NotFound)
        {
            // The service doesn't offer passkeys: say so instead of the
            // generic wording.
            ShowStatus("This service doesn't support passkeys yet — use the emailed code instead.");
        }
        catch (FrequencyApiException ex) when (ex.Code == "WEBAUTHN_FAILED")
        {
            HlsAudioPlayer.Log("passkey: server refused the assertion (WEBAUTHN_FAILED)");
            ShowStatus("That passkey wasn't accepted. Try again, or use the emailed code.");
        }
        catch (FrequencyApiException ex) when (ex.Code == "SESSION_CONFLICT")
        {
            // This wording differs from Describe's and points to the emailed code, since that is
            // the fallback from a passkey.
            ShowStatus("This account already has five Tuner sign-ins, and one of them may be broadcasting. Use the emailed code to sign in.");
        }
        catch (FormatException formatEx)
        {
            // A challenge Tuner can't answer.
            HlsAudioPlayer.Log("passkey: unusable challenge — " + formatEx.Message);
            // The parser's message is shown to the user as-is, so it has to read as a complete
            // sentence.
            ShowStatus(formatEx.Message + " Use the emailed code instead.");
        }
        catch (Exception ex) { ShowStatus(Describe(ex)); }
        finally
        {
            // The label captured before the busy state is restored on every path, including the
            // early returns from the switch.
            SetBusy(false, restoreLabel);
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Closing here always reports not signed in.
        SignedIn = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Friendly text for the expected failures. Any other API failure shows the
    /// API's own message. The common transport failures get their own wording.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        FrequencyApiException { Code: "INVALID_CODE" } => "That code isn't right, or it has expired — check the email, or use “Send a new code”.",
        FrequencyApiException { Code: "CODE_EXPIRED" } => "That code expired. Use “Send a new code” to get another.",
        FrequencyApiException { Code: "RATE_LIMITED" } => "Too many requests. Wait a few minutes and try again.",
        FrequencyApiException { Code: "SESSION_CONFLICT" } => "This account already has five Tuner sign-ins, and one of them may be broadcasting. Sign out of one from another device, then use “Send a new code”.",
        FrequencyApiException fe => fe.Message,
        HttpRequestException => "Can't reach renvevo.example. Check your connection.",
        TaskCanceledException => "The server took too long to respond.",
        _ => ex.Message,
    };

    private void ShowStatus(string message, bool error = true)
    {
        StatusText.Text = message;
        // FindResource throws if either brush key is missing from the resources.
        StatusText.Foreground = (Brush)FindResource(error ? "PanelErrorBrush" : "CreamTextBrush");
        StatusText.Visibility = Visibility.Visible;
    }

    private void HideStatus() => StatusText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The close button and both links are disabled too, so nothing starts a second request while
    /// one is running.
    /// </summary>
    private void SetBusy(bool busy, string label)
    {
        PrimaryBtn.IsEnabled = !busy;
        CloseBtn.IsEnabled = !busy;
        ResendLink.IsEnabled = !busy;
        PasskeyLink.IsEnabled = !busy;
        PrimaryBtn.Content = label;
    }
}
