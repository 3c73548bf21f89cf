using System.Text.RegularExpressions;

namespace Tuner.Services;

/// <summary>
/// Carries a <see cref="SessionEnd"/> across the restart into sign-in: the ending process passes
/// <see cref="ToArgs"/> to its successor, which reads it back with <see cref="FromArgs"/> and
/// tells the user why with <see cref="Describe"/>.
/// </summary>
public static class SessionEndNotice
{
    internal const string ReasonArg = "--session-ended";
    internal const string DetailArg = "--session-detail";

    /// <summary>Longest detail kept, in characters, ellipsis included.</summary>
    internal const int MaxDetailLength = 120;

    /// <summary>The successor's arguments for <paramref name="end"/>; the detail goes cleaned.</summary>
    public static string[] ToArgs(SessionEnd end) =>
        Clean(end.Detail) is { } detail
            ? [ReasonArg, end.Reason.ToString(), DetailArg, detail]
            : [ReasonArg, end.Reason.ToString()];

    /// <summary>The session end <see cref="ToArgs"/> wrote, or null when the arguments carry
    /// none (or a reason this build does not know).</summary>
    public static SessionEnd? FromArgs(string[] args)
    {
        var at = Array.IndexOf(args, ReasonArg);
        if (at < 0 || at + 1 >= args.Length) return null;
        // Names only: Enum.TryParse would also take a number, defined or not.
        if (!Enum.GetNames<SessionEndReason>().Contains(args[at + 1])) return null;
        var reason = Enum.Parse<SessionEndReason>(args[at + 1]);
        var detailAt = Array.IndexOf(args, DetailArg);
        var detail = detailAt >= 0 && detailAt + 1 < args.Length ? Clean(args[detailAt + 1]) : null;
        return new SessionEnd(reason, detail);
    }

    /// <summary>
    /// The server's detail made fit for the log: one line, tokens redacted, at most
    /// <see cref="MaxDetailLength"/> characters. Null when nothing is left.
    /// </summary>
    public static string? Clean(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return null;
        // Control characters (newlines included) would forge log lines; whitespace runs collapse.
        var text = Regex.Replace(detail, @"[\p{C}\s]+", " ").Trim();
        text = HlsAudioPlayer.Redact(text)!;
        text = Regex.Replace(text, @"\b(Bearer)\s+\S+", "$1 ***", RegexOptions.IgnoreCase);
        // A bare JWT (header.payload.signature) is a token whatever surrounds it.
        text = Regex.Replace(text, @"eyJ[\w-]*\.[\w-]+\.[\w-]*", "***");
        if (text.Length == 0) return null;
        return text.Length <= MaxDetailLength ? text : text[..(MaxDetailLength - 1)].TrimEnd() + "…";
    }

    /// <summary>The sign-in window's notice for a session that ended.</summary>
    public static string Describe(SessionEnd end) => end.Reason switch
    {
        SessionEndReason.SupersededByNewSignIn =>
            "You were signed out because your account signed in on another device. Sign in again to keep listening here.",
        SessionEndReason.AccountDeleted =>
            "Your account was deleted, so you were signed out. Signing in with the same email within the grace period cancels the deletion.",
        _ =>
            "You were signed out because this session was ended from another device. Sign in again to keep listening.",
    };
}
