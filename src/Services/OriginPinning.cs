namespace Tuner.Services;

/// <summary>The authority-pinning rule for server-returned live URLs: the only accepted form
/// is an origin-relative path, resolved against the configured base address. A foreign host or
/// scheme, a protocol-relative (`//host/...`) reference, or an unparseable value resolves to
/// nothing, with a redacted refusal reason.</summary>
public static class OriginPinning
{
    /// <returns>true with the resolved URI on an origin-relative path that
    /// lands on the configured origin; false with a redacted refusal reason
    /// otherwise. Never opens anything — callers refuse before dialing.</returns>
    public static bool TryResolve(Uri baseAddress, string? serverPath, out Uri? resolved, out string refusal)
    {
        resolved = null;

        if (string.IsNullOrWhiteSpace(serverPath))
        {
            refusal = "the server sent an empty path";
            return false;
        }

        // Must run before the '/' check: '//host/x' starts with '/' yet names another host.
        if (serverPath.StartsWith("//", StringComparison.Ordinal))
        {
            refusal = $"network-path reference '{Snippet(serverPath)}'";
            return false;
        }

        // A value like 'x/y' would resolve against the base path; only paths from the root are
        // taken.
        if (serverPath[0] != '/')
        {
            refusal = $"not an origin-relative path: '{Snippet(serverPath)}'";
            return false;
        }

        if (!Uri.TryCreate(baseAddress, serverPath, out var candidate))
        {
            refusal = $"unparseable path '{Snippet(serverPath)}'";
            return false;
        }

        if (candidate.Scheme != baseAddress.Scheme
            || !string.Equals(candidate.Host, baseAddress.Host, StringComparison.OrdinalIgnoreCase)
            || candidate.Port != baseAddress.Port)
        {
            refusal = $"'{Snippet(serverPath)}' resolves off-origin to '{candidate.Scheme}://{candidate.Authority}'";
            return false;
        }

        resolved = candidate;
        // Empty only on success.
        refusal = "";
        return true;
    }

    /// <summary>Bounded for the log — a hostile value could otherwise flood it.</summary>
    private static string Snippet(string value)
    {
        var redacted = HlsAudioPlayer.Redact(value);
        // Cut after redaction: a 200-character value logs as its first 120 characters plus '…'.
        return redacted.Length > 120 ? $"{redacted[..120]}…" : redacted;
    }
}
