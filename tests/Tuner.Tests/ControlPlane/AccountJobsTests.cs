/*
 * Drives FrequencyApiClient through account flows against an in-process StandIn and checks both
 * what the client returns and what it leaves in the JsonSettingsStore: email-code sign-up, a
 * passkey attempt, refresh-token rotation at start, log-out, and account deletion. Emailed codes
 * are read back from the Plane with LastCode. Each test builds its own StandIn, so the seeded
 * state starts fresh and is torn down by the await using.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Tuner.Services;
using Tuner.Services.Api;
using Xunit;

namespace Tuner.Tests.ControlPlane;

/// <summary>Sign-in, the saved session, log-out and removing the account, against the stand-in.</summary>
public sealed class AccountJobsTests
{
    [Fact]
    public async Task A_new_address_signs_up_by_emailed_code_and_the_session_is_kept_in_the_settings()
    {
        await using var cp = new StandIn();
        var settings = cp.Settings();
        var api = cp.Api(settings);

        await api.RequestCodeAsync("pilot@example.org");
        var code = cp.Plane.LastCode("pilot@example.org")!;
        // A correct code for an unknown address, sent without a handle, is refused with
        // SIGNUP_REQUIRED; the same code is then accepted by the second call, which supplies the
        // callsign and display name and creates the account.
        var ask = await Assert.ThrowsAsync<FrequencyApiException>(() => api.VerifyCodeAsync("pilot@example.org", code));
        Assert.Equal("SIGNUP_REQUIRED", ask.Code);
        var session = await api.VerifyCodeAsync("pilot@example.org", code, "VIPER-2", "Viper Two");

        Assert.Equal("VIPER-2", session.User!.Handle);
        // A successful verify writes the address and the session's refresh token into the
        // settings, and GetMeAsync then reads the profile with the new access token.
        Assert.Equal("pilot@example.org", settings.Current.Email);
        Assert.Equal(session.RefreshToken, settings.Current.RefreshToken);
        Assert.Equal("Viper Two", (await api.GetMeAsync())!.DisplayName);
    }

    [Fact]
    public async Task Passkey_sign_in_reaches_the_prompt_for_a_domain_and_an_unknown_answer_is_refused()
    {
        await using var cp = new StandIn();
        var settings = cp.Settings();
        var api = cp.Api(settings);

        // LoginWindow.OnPasskey's steps up to the OS prompt.
        var (userId, options) = await api.PasskeyLoginOptionsAsync("pilot@example.org");
        var challenge = PasskeyCeremony.Parse(userId, options);
        var clientDataJson = PasskeyCeremony.BuildClientDataJson(challenge);
        var clientData = JsonDocument.Parse(clientDataJson).RootElement;
        Assert.Equal("localhost", challenge.RpId);
        Assert.Empty(challenge.AllowCredentialIds);
        Assert.Equal(challenge.Challenge, clientData.GetProperty("challenge").GetString());
        Assert.Equal("https://localhost", clientData.GetProperty("origin").GetString());

        // An answer the stand-in doesn't know.
        var assertion = new PasskeyAssertion([1, 2, 3], [4, 5], [6], null);
        // The assertion bytes are arbitrary, so verification fails with WEBAUTHN_FAILED and no
        // refresh token is written to the settings.
        var response = PasskeyCeremony.BuildAuthenticationResponse(clientDataJson, assertion);
        var refused = await Assert.ThrowsAsync<FrequencyApiException>(() => api.PasskeyLoginVerifyAsync("pilot@example.org", userId, response));
        Assert.Equal("WEBAUTHN_FAILED", refused.Code);
        Assert.Null(settings.Current.RefreshToken);
    }

    [Fact]
    public async Task A_saved_session_rotates_at_start_is_dropped_when_refused_and_kept_when_unreachable()
    {
        await using var cp = new StandIn();
        var settings = cp.Settings();
        await cp.SignedInAsync("crew@example.org", settings);
        var saved = settings.Current.RefreshToken!;

        // The next start: a new client over the same settings.
        var restarted = cp.Api(settings);
        // Refreshing the saved token succeeds and replaces it in the settings, and the new access
        // token is accepted by GetMeAsync.
        Assert.Equal(RefreshOutcome.Refreshed, await restarted.RefreshAsync());
        Assert.NotEqual(saved, settings.Current.RefreshToken);
        Assert.NotNull(await restarted.GetMeAsync());

        // The spent token is refused outright: that session is gone.
        var stale = cp.Settings();
        // Another install with the same device id replays the spent token: the server refuses it,
        // and the client clears it from those settings.
        stale.Current.DeviceId = settings.Current.DeviceId;
        stale.Current.RefreshToken = saved;
        Assert.Equal(RefreshOutcome.SessionGone, await cp.Api(stale).RefreshAsync());
        Assert.Null(stale.Current.RefreshToken);

        // A control plane that can't be reached refuses nothing: the credential stays.
        var offline = cp.Settings($"http://127.0.0.1:{StandIn.ClosedPort()}");
        // ClosedPort bound a port and then released it, so the connection fails; that yields
        // KeepAndRetry, and the token is left as it was.
        offline.Current.RefreshToken = settings.Current.RefreshToken;
        Assert.Equal(RefreshOutcome.KeepAndRetry, await cp.Api(offline).RefreshAsync());
        Assert.Equal(settings.Current.RefreshToken, offline.Current.RefreshToken);
    }

    [Fact]
    public async Task A_rotation_still_in_flight_when_a_sign_in_lands_leaves_the_new_session_in_place()
    {
        // A control plane that answers the old session's rotation only after the new sign-in.
        var arrived = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        await using var plane = builder.Build();
        plane.Urls.Add("http://127.0.0.1:0");
        // The refresh handler signals that it has been reached and then holds its answer until
        // release is set, so a sign-in can finish between the request and its response.
        plane.MapPost("/auth/refresh", async () =>
        {
            arrived.SetResult();
            await release.Task;
            return Results.Json(new { accessToken = "old-access", refreshToken = "old-next" });
        });
        plane.MapPost("/auth/verify-code", () => Results.Json(new { accessToken = "new-access", refreshToken = "new-refresh" }));
        await plane.StartAsync();
        await using var cp = new StandIn();
        var settings = cp.Settings(plane.Urls.Single());
        settings.Current.RefreshToken = "old-refresh";
        var api = cp.Api(settings);

        var rotation = api.RefreshAsync();
        // Waiting on arrived makes sure the rotation is already in flight before VerifyCodeAsync
        // stores the new tokens. Releasing it afterwards delivers the late old-access/old-next
        // pair, which must not replace the sign-in's tokens even though the rotation still reports
        // Refreshed.
        await arrived.Task.WaitAsync(StandIn.Patience);
        await api.VerifyCodeAsync("crew@example.org", "123456");
        release.SetResult();

        Assert.Equal(RefreshOutcome.Refreshed, await rotation);
        Assert.Equal(("new-access", "new-refresh"), (api.AccessToken, settings.Current.RefreshToken));
    }

    [Fact]
    public async Task Log_out_revokes_the_current_session_and_the_settings_forget_it()
    {
        await using var cp = new StandIn();
        var settings = cp.Settings();
        var api = await cp.SignedInAsync("leaving@example.org", settings);
        settings.Current.Presets[0] = 121500;
        var token = settings.Current.RefreshToken;

        // AboutYouWindow's log-out.
        var current = (await api.GetSessionsAsync())!.Single(s => s.Current);
        // Takes the one session flagged as current, revokes it on the server, then clears the
        // client and the local settings before saving.
        await api.RevokeSessionAsync(current.Id);
        api.DropSession();
        settings.Current.ForgetSession();
        settings.Save();

        Assert.False(api.HasSession);
        Assert.Null(api.AccessToken);
        Assert.Null(settings.Current.Email);
        // ForgetSession clears the address and also the presets, so the preset set at the start
        // reads back as null.
        Assert.All(settings.Current.Presets, p => Assert.Null(p));
        // The control plane has ended it too.
        var copy = cp.Settings();
        copy.Current.DeviceId = settings.Current.DeviceId;
        copy.Current.RefreshToken = token;
        Assert.Equal(RefreshOutcome.SessionGone, await cp.Api(copy).RefreshAsync());
    }

    [Fact]
    public async Task Remove_my_data_is_refused_while_the_account_owns_a_frequency_then_scheduled_and_a_sign_in_cancels_it()
    {
        await using var cp = new StandIn();
        const string owner = "ops@guard.example"; // seeded: owns Guard on 121.5
        var settings = cp.Settings();
        var api = await cp.SignedInAsync(owner, settings);

        await api.RequestDeletionCodeAsync();
        var code = cp.Plane.LastCode(owner)!;
        // Picks a code that cannot equal the emailed one, and that attempt fails with 401
        // Unauthorized.
        var wrong = await Assert.ThrowsAsync<FrequencyApiException>(() => api.DeleteAccountAsync(code == "000000" ? "111111" : "000000"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
        // The right code is still refused while the account owns f-121500, as
        // GetMyFrequenciesAsync confirms.
        var owns = await Assert.ThrowsAsync<FrequencyApiException>(() => api.DeleteAccountAsync(code));
        Assert.Equal("OWNS_FREQUENCIES", owns.Code);
        Assert.Contains((await api.GetMyFrequenciesAsync())!, f => f.OwnerId == api.CurrentUser!.Id);

        cp.Plane.SetOwner("f-121500", null); // handed on in the operators' own tools
        // Once the Plane has cleared the owner, deletion is scheduled with 30 grace days; checking
        // for a purge time more than 29 days ahead leaves slack for the time the call takes.
        var schedule = await api.DeleteAccountAsync(code);
        Assert.Equal(30, schedule!.GraceDays);
        Assert.True(DateTimeOffset.Parse(schedule.PurgeAfter) > DateTimeOffset.UtcNow.AddDays(29));
        // RemoveDataWindow wipes this computer.
        api.DropSession();
        settings.Delete();

        // Fresh settings and a fresh client, as on a wiped computer; signing in again with the
        // emailed code reports that the scheduled deletion was cancelled.
        var back = cp.Api(cp.Settings());
        await back.RequestCodeAsync(owner);
        var session = await back.VerifyCodeAsync(owner, cp.Plane.LastCode(owner)!);
        Assert.True(session.DeletionCancelled);
    }
}
