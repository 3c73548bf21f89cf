using System.Net;

namespace Tuner.Services;

/// <summary>How failed tunes are read: a conflict is waited out for a grace period before
/// the tune is allowed to end as stopped.</summary>
public static class ListenFailurePolicy
{
    /// <summary>
    /// Inclusive: at exactly 60 s ConflictIsTerminal is true, so ClassifyConflict returns Stop
    /// rather than WaitForLease. Its branches apply in order: a seated, deliberate tune with an
    /// unspent takeover gets TakeOver before any grace check, and a session that held the stream
    /// stops without waiting once it has seats or its takeover is spent. Example: 30 s, no seats,
    /// not held gives WaitForLease.
    /// </summary>
    public static readonly TimeSpan ConflictGrace = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ConflictRetry = TimeSpan.FromSeconds(3);

    /// <summary>True once a conflict has gone unresolved past <see cref="ConflictGrace"/> — only
    /// then is the failed tune allowed to end as "stopped".</summary>
    public static bool ConflictIsTerminal(TimeSpan sinceFirstConflict) =>
        sinceFirstConflict >= ConflictGrace;

    /// <summary>A deliberate tune on a session that holds seats gets exactly one takeover retry.</summary>
    public static bool ShouldRetryWithTakeover(bool sessionSeats, bool deliberate, bool alreadyTried) =>
        sessionSeats && deliberate && !alreadyTried;

    /// <summary>Reads a conflict: take over once when allowed; stop when the takeover was already
    /// spent or the session held the stream; otherwise wait within the grace and stop after it.</summary>
    public static ConflictResponse ClassifyConflict(
        bool sessionSeats, bool deliberate, bool takeoverSpent, bool heldTheStream, TimeSpan sinceFirstConflict) =>
        ShouldRetryWithTakeover(sessionSeats, deliberate, takeoverSpent) ? ConflictResponse.TakeOver
        : takeoverSpent && heldTheStream ? ConflictResponse.Stop
        : sessionSeats && heldTheStream ? ConflictResponse.StopDisplaced
        : !ConflictIsTerminal(sinceFirstConflict) ? ConflictResponse.WaitForLease
        : ConflictResponse.Stop;

    /// <summary>How to read a mint failure by its typed server error code, falling back to the
    /// HTTP status when the code is unknown.</summary>
    public static ListenFailureAction ClassifyMintFailure(HttpStatusCode status, string? code) => code switch
    {
        "STREAM_CONFLICT" => ListenFailureAction.Displaced,
        "NOT_MEMBER" or "INSUFFICIENT_SCOPE" or "NOT_FOUND" => ListenFailureAction.Unplayable,
        "FREQUENCY_SUSPENDED" => ListenFailureAction.Suspended,
        "UNAUTHENTICATED" => ListenFailureAction.SessionOver,
        "RATE_LIMITED" => ListenFailureAction.Retry,
        // Stale ticket: re-mint, don't stop.
        "TICKET_EXPIRED" => ListenFailureAction.Retry,
        _ => status switch
        {
            HttpStatusCode.Unauthorized => ListenFailureAction.SessionOver,
            HttpStatusCode.Conflict => ListenFailureAction.Displaced,
            HttpStatusCode.Forbidden or HttpStatusCode.NotFound => ListenFailureAction.Unplayable,
            // 5xx, rate limit, timeout, or a network error: retry.
            _ => ListenFailureAction.Retry
        }
    };
}
