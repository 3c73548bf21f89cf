namespace Tuner.Services;

/// <summary>How the server's Retry-After stretches a retry wait.</summary>
public static class RetryAfterPolicy
{
    /// <summary>No Retry-After holds a retry back longer than this.</summary>
    public static readonly TimeSpan Cap = TimeSpan.FromMinutes(2);

    /// <summary>The longer of the usual wait and the server's Retry-After, at most <see cref="Cap"/>.</summary>
    public static TimeSpan Wait(TimeSpan baseline, TimeSpan? retryAfter)
    {
        var wait = retryAfter is { } asked && asked > baseline ? asked : baseline;
        return wait > Cap ? Cap : wait;
    }

    /// <summary>True when the server's Retry-After lengthens the usual wait.</summary>
    public static bool Raises(TimeSpan baseline, TimeSpan? retryAfter) =>
        retryAfter is { } asked && asked > baseline;
}
