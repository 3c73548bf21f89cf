using System.Net;

namespace Tuner.Services;

/// <summary>
/// Unlisted ("secret") stations: kept off the dial and the directory unless the listener is a
/// member, reached by punching in their number and, where asked, an access code.
/// </summary>
public static class SecretStationPolicy
{
    /// <summary>An unlisted station stays off the dial for anyone who hasn't joined it.</summary>
    public static bool HiddenFromDial(bool publiclyListable, bool isMember) =>
        !publiclyListable && !isMember;

    /// <summary>Browsing the directory shows listed stations only, even to members.</summary>
    public static bool ReachableByBrowsing(bool publiclyListable) => publiclyListable;

    /// <summary>The member stats are read only when the node offers them and the listener has a
    /// broadcast membership for them to cover.</summary>
    public static bool PollMemberStats(bool hasPrivateStats, bool hasBroadcastMembership) =>
        hasPrivateStats && hasBroadcastMembership;

    /// <summary>Reads a refused tune-by-number by its typed code, falling back to the status.</summary>
    public static TuneByNumberOutcome Classify(HttpStatusCode status, string? code) => code switch
    {
        "ACCESS_CODE_REQUIRED" => TuneByNumberOutcome.CodeNeeded,
        "NOT_FOUND" => TuneByNumberOutcome.EmptyAir,
        "BANNED" => TuneByNumberOutcome.Banned,
        _ => status == HttpStatusCode.NotFound ? TuneByNumberOutcome.EmptyAir : TuneByNumberOutcome.Refused,
    };
}
