using System.Net;

namespace Tuner.Services;

/// <summary>How a failed token refresh is read, and how soon the next one may go out.</summary>
public static class RefreshFailurePolicy
{
    /// <summary>
    /// A refresh asked for sooner than this after a failed one is not sent.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The one retry of a failed scheduled refresh goes out this long after the failure; it is
    /// longer than <see cref="MinInterval"/>, so the retry is never held back by the gate.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only an outright refusal of the refresh token (401) is dead; a server error, a rate limit,
    /// a gateway page or any other answer keeps the credential for a later try.
    /// </summary>
    public static RefreshFailureAction Classify(HttpStatusCode status, string? code) =>
        status == HttpStatusCode.Unauthorized ? RefreshFailureAction.Dead : RefreshFailureAction.Retry;
}
