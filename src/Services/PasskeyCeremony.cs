using System.Buffers.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tuner.Services;

/// <summary>
/// WebAuthn's own formats for a passkey sign-in: the server's request options in, the client
/// data the authenticator signs, and the authentication response the server verifies out. Every
/// binary value travels as unpadded base64url.
///
/// <para>A desktop app has no web origin of its own, so the ceremony answers as
/// <c>https://{rpId}</c>, the origin the server registered its passkeys for.</para>
/// </summary>
public static class PasskeyCeremony
{
    /// <summary>WebAuthn's recommended default when the server names no timeout: five minutes.</summary>
    private const uint DefaultTimeoutMs = 300_000;

    /// <summary>
    /// Reads the server's PublicKeyCredentialRequestOptions into a challenge the OS prompt can
    /// answer. Throws <see cref="FormatException"/> with a whole sentence, shown to the user as-is,
    /// when the options can't be answered.
    /// </summary>
    public static PasskeyLoginChallenge Parse(string userId, JsonElement options)
    {
        if (options.ValueKind != JsonValueKind.Object)
            throw new FormatException("The server's passkey request is not in a form Tuner can read.");

        // The challenge is re-encoded, so the client data carries the canonical unpadded form.
        if (!options.TryGetProperty("challenge", out var challengeElement)
            || challengeElement.ValueKind != JsonValueKind.String
            || TryDecode(challengeElement.GetString()) is not { Length: > 0 } challengeBytes)
            throw new FormatException("The server's passkey request has no usable challenge.");

        if (!options.TryGetProperty("rpId", out var rpIdElement)
            || rpIdElement.ValueKind != JsonValueKind.String
            || rpIdElement.GetString() is not { Length: > 0 } rpId
            || Uri.CheckHostName(rpId) != UriHostNameType.Dns)
            throw new FormatException("The server's passkey request doesn't name the site the passkey belongs to.");

        uint timeoutMs = DefaultTimeoutMs;
        if (options.TryGetProperty("timeout", out var timeoutElement) && timeoutElement.ValueKind != JsonValueKind.Null)
        {
            if (timeoutElement.ValueKind != JsonValueKind.Number || !timeoutElement.TryGetUInt32(out timeoutMs))
                throw new FormatException("The server's passkey request has a timeout that isn't a number of milliseconds.");
            if (timeoutMs == 0) timeoutMs = DefaultTimeoutMs;
        }

        // WebAuthn's default is "preferred", and a value the client doesn't know is ignored.
        uint userVerification = WebAuthnInterop.UserVerificationPreferred;
        if (options.TryGetProperty("userVerification", out var uvElement) && uvElement.ValueKind == JsonValueKind.String)
        {
            userVerification = uvElement.GetString() switch
            {
                "required" => WebAuthnInterop.UserVerificationRequired,
                "discouraged" => WebAuthnInterop.UserVerificationDiscouraged,
                _ => WebAuthnInterop.UserVerificationPreferred,
            };
        }

        var allowIds = new List<byte[]>();
        if (options.TryGetProperty("allowCredentials", out var allowElement) && allowElement.ValueKind != JsonValueKind.Null)
        {
            if (allowElement.ValueKind != JsonValueKind.Array)
                throw new FormatException("The server's passkey request lists the accepted passkeys in a form Tuner can't read.");
            int listed = 0;
            foreach (var descriptor in allowElement.EnumerateArray())
            {
                listed++;
                if (descriptor.ValueKind != JsonValueKind.Object)
                    throw new FormatException("The server's passkey request lists the accepted passkeys in a form Tuner can't read.");
                // Credential types other than public-key are skipped, as WebAuthn asks of a client.
                if (!descriptor.TryGetProperty("type", out var type)
                    || type.ValueKind != JsonValueKind.String
                    || type.GetString() != "public-key")
                    continue;
                if (!descriptor.TryGetProperty("id", out var id)
                    || id.ValueKind != JsonValueKind.String
                    || TryDecode(id.GetString()) is not { Length: > 0 } idBytes)
                    throw new FormatException("The server's passkey request names a passkey without a usable id.");
                allowIds.Add(idBytes);
            }
            // An empty allow list lets the platform offer any passkey, which is not what a list of
            // only unknown kinds asked for.
            if (listed > 0 && allowIds.Count == 0)
                throw new FormatException("None of the passkeys the server will accept can be used on this device.");
        }

        return new PasskeyLoginChallenge(
            userId,
            Base64Url.EncodeToString(challengeBytes),
            rpId,
            "https://" + rpId,
            userVerification,
            timeoutMs,
            allowIds);
    }

    /// <summary>
    /// The CollectedClientData the authenticator signs over, as UTF-8 JSON in WebAuthn's member
    /// order: type, challenge, origin, crossOrigin.
    /// </summary>
    public static byte[] BuildClientDataJson(PasskeyLoginChallenge challenge)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "webauthn.get");
            writer.WriteString("challenge", challenge.Challenge);
            writer.WriteString("origin", challenge.Origin);
            writer.WriteBoolean("crossOrigin", false);
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The AuthenticationResponseJSON the server verifies. A user handle the authenticator didn't
    /// return is sent as null.
    /// </summary>
    public static JsonObject BuildAuthenticationResponse(byte[] clientDataJson, PasskeyAssertion? assertion)
    {
        if (assertion is null)
            throw new FormatException("The passkey prompt finished without an answer.");

        string credentialId = Base64Url.EncodeToString(assertion.CredentialId);
        return new JsonObject
        {
            ["id"] = credentialId,
            ["rawId"] = credentialId,
            ["type"] = "public-key",
            ["response"] = new JsonObject
            {
                ["clientDataJSON"] = Base64Url.EncodeToString(clientDataJson),
                ["authenticatorData"] = Base64Url.EncodeToString(assertion.AuthenticatorData),
                ["signature"] = Base64Url.EncodeToString(assertion.Signature),
                ["userHandle"] = assertion.UserHandle is { Length: > 0 } handle ? Base64Url.EncodeToString(handle) : null,
            },
            ["clientExtensionResults"] = new JsonObject(),
        };
    }

    /// <summary>Decodes base64url, padded or not; null when the text isn't base64url.</summary>
    private static byte[]? TryDecode(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try { return Base64Url.DecodeFromChars(text); }
        catch (FormatException) { return null; }
    }
}
