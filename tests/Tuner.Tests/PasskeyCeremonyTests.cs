/*
 * Exercises PasskeyCeremony, which turns WebAuthn request options into a challenge, builds client
 * data JSON for it and wraps an assertion into the authentication response JSON. Parse must keep
 * the user id, re-encode the challenge as unpadded base64url, derive an https origin from rpId and
 * fill WebAuthn defaults. Each malformed input must throw FormatException with a message that ends
 * in a period.
 */
using System.Text;
using System.Text.Json;
using Tuner.Services;
using Xunit;

namespace Tuner.Tests;

public class PasskeyCeremonyTests
{
    private static JsonElement Options(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Parse_reads_the_request_options()
    {
        var challenge = PasskeyCeremony.Parse("u1", Options("""
            {"challenge":"AQID_-8=","rpId":"radio.example","timeout":60000,"userVerification":"required",
             "allowCredentials":[{"type":"public-key","id":"BAU"},{"type":"future-kind","id":"!!"}]}
            """));

        Assert.Equal("u1", challenge.UserId);
        Assert.Equal("AQID_-8", challenge.Challenge); // re-encoded without padding
        Assert.Equal("radio.example", challenge.RpId);
        Assert.Equal("https://radio.example", challenge.Origin);
        Assert.Equal(60000u, challenge.TimeoutMs);
        Assert.Equal(WebAuthnInterop.UserVerificationRequired, challenge.UserVerification);
        // Only the public-key entry survives: the unknown-type entry with an invalid id is
        // skipped, leaving one id decoded to bytes 4 and 5.
        Assert.Equal(new[] { new byte[] { 4, 5 } }, challenge.AllowCredentialIds);
    }

    [Fact]
    public void Parse_fills_WebAuthn_defaults_for_what_is_left_out()
    {
        var challenge = PasskeyCeremony.Parse("u1", Options("""
            {"challenge":"AQID","rpId":"radio.example","userVerification":"someday"}
            """));

        // With no timeout the default is 300000 ms, and an unrecognised userVerification value
        // falls back to preferred instead of failing.
        Assert.Equal(300_000u, challenge.TimeoutMs);
        Assert.Equal(WebAuthnInterop.UserVerificationPreferred, challenge.UserVerification);
        Assert.Empty(challenge.AllowCredentialIds);
    }

    /// <summary>
    /// Refused inputs: a non-object root, a missing or non-base64url challenge, a missing rpId, an
    /// rpId with a path, a non-numeric timeout, a non-array allowCredentials, a public-key entry
    /// without id, and a list whose only entry has an unknown type.
    /// </summary>
    [Theory]
    [InlineData("""[]""")]
    [InlineData("""{"rpId":"radio.example"}""")]
    [InlineData("""{"challenge":"not base64url!","rpId":"radio.example"}""")]
    [InlineData("""{"challenge":"AQID"}""")]
    [InlineData("""{"challenge":"AQID","rpId":"radio.example/evil"}""")]
    [InlineData("""{"challenge":"AQID","rpId":"radio.example","timeout":"soon"}""")]
    [InlineData("""{"challenge":"AQID","rpId":"radio.example","allowCredentials":{}}""")]
    [InlineData("""{"challenge":"AQID","rpId":"radio.example","allowCredentials":[{"type":"public-key"}]}""")]
    [InlineData("""{"challenge":"AQID","rpId":"radio.example","allowCredentials":[{"type":"future-kind","id":"BAU"}]}""")]
    public void Parse_refuses_options_it_cannot_answer_with_a_sentence(string json)
    {
        var ex = Assert.Throws<FormatException>(() => PasskeyCeremony.Parse("u1", Options(json)));
        Assert.EndsWith(".", ex.Message);
    }

    [Fact]
    public void Client_data_is_a_get_for_the_challenge_at_the_rp_origin()
    {
        var challenge = PasskeyCeremony.Parse("u1", Options("""{"challenge":"AQID","rpId":"radio.example"}"""));

        Assert.Equal(
            """{"type":"webauthn.get","challenge":"AQID","origin":"https://radio.example","crossOrigin":false}""",
            Encoding.UTF8.GetString(PasskeyCeremony.BuildClientDataJson(challenge)));
    }

    [Fact]
    public void Authentication_response_carries_the_assertion_in_base64url()
    {
        // Id bytes FB FF must come out as -_8 in both id and rawId, so the encoding is unpadded
        // base64url. An empty user handle is written as null.
        var assertion = new PasskeyAssertion([0xFB, 0xFF], [1], [2, 3], []);

        var response = PasskeyCeremony.BuildAuthenticationResponse("{}"u8.ToArray(), assertion);

        Assert.Equal(
            """{"id":"-_8","rawId":"-_8","type":"public-key","response":{"clientDataJSON":"e30","authenticatorData":"AQ","signature":"AgM","userHandle":null},"clientExtensionResults":{}}""",
            response.ToJsonString());
        // A null assertion must throw FormatException rather than yield a response.
        Assert.Throws<FormatException>(() => PasskeyCeremony.BuildAuthenticationResponse([], null));
    }
}
