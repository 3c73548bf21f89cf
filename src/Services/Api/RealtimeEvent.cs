namespace Tuner.Services.Api;

/// <summary>
/// One event frame from the realtime socket, as <see cref="RealtimeSocket"/> decodes it: a flat
/// camelCase JSON object whose <c>type</c> says which of the other fields it carries.
/// </summary>
public sealed record RealtimeEvent
{
    /// <summary>The event type, e.g. <c>roster.update</c> or <c>frequency.suspended</c>.</summary>
    public string Type { get; init; } = "";
    public string? FrequencyId { get; init; }
    /// <summary>roster.update: listeners on the frequency now.</summary>
    public int? ListenerCount { get; init; }
    /// <summary>station.nowPlaying: the station's current line.</summary>
    public RealtimeNowPlaying? NowPlaying { get; init; }
    /// <summary>mediaNode.status: the media node's status word (running, starting, ...).</summary>
    public string? Status { get; init; }
    /// <summary>frequency.suspended: the suspension class as the wire names it.</summary>
    public string? SuspensionClass { get; init; }
    /// <summary>frequency.suspended: whether the station can be reinstated.</summary>
    public bool? Reinstatable { get; init; }
}

/// <summary>The now-playing part of a station.nowPlaying event.</summary>
public sealed record RealtimeNowPlaying
{
    public string? TrackTitle { get; init; }
    public string? TrackArtist { get; init; }
    /// <summary>Free text, shown when there is no track title.</summary>
    public string? Text { get; init; }
}
