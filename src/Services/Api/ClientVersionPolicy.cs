using System.Net;

namespace Tuner.Services.Api;

/// <summary>
/// This is a plain settings holder, and nothing in it compares versions or checks FeedUrl.
/// </summary>
public sealed class ClientVersionPolicy
{
    public string ClientId { get; set; } = "nexus.tuner.windows";

    /// <summary>Minimum version, e.g. "1.0.0-beta.51". Empty = no minimum.</summary>
    public string MinVersion { get; set; } = "";

    /// <summary>Where to send a too-old client, e.g. the GitHub releases page.</summary>
    public string FeedUrl { get; set; } = "";
}

/// <summary>An HTTP-level failure reported by the service.</summary>
public sealed class FrequencyApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string Code { get; }

    /// <summary>
    /// Parsed <c>Retry-After</c> delta, if the service sent one (e.g. with a 429).
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// A null retryAfter means the service sent no Retry-After, so there is no delay to honour.
    /// </summary>
    public FrequencyApiException(HttpStatusCode status, string code, string message, TimeSpan? retryAfter = null)
        : base(message)
    {
        Status = status;
        Code = code;
        RetryAfter = retryAfter;
    }
}
