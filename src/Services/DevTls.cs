namespace Tuner.Services;

/// <summary>
/// Loopback classification for the development-TLS allowance. The rule under review: development
/// TLS may relax <i>local certificate trust only</i>, and only for loopback -- a development
/// cluster never exposes its public origin on the LAN, and exposing it would give a browser on
/// another LAN host a target to probe with operator-session cookies.
/// </summary>
public static class DevTls
{
    /// <summary>
    /// Exact, case-sensitive match; "[::1]" is the bracketed form Uri.Host gives for IPv6, and
    /// other 127.x addresses are not accepted.
    /// </summary>
    public static bool IsLoopbackHost(string host) =>
        host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]";

    public static bool IsLoopback(Uri? uri) => uri is not null && IsLoopbackHost(uri.Host);
}
