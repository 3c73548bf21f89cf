using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tuner.Services.Api.Generated;

// The control plane's wire types: camelCase JSON (FrequencyApiClient.Json), enums as snake_case
// strings. Each enum's wire string is its member name in lower case, and a string the decoder
// doesn't name reads as the enum's Unknown (0).

public sealed class AuthSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public UserSummary? User { get; set; }
    /// <summary>True when this sign-in cancelled a scheduled account deletion.</summary>
    public bool? DeletionCancelled { get; set; }
}

public sealed class TokenPair
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}

public sealed class UserSummary
{
    public string Id { get; set; } = "";
    public string? Handle { get; set; }
    public string StationId { get; set; } = "";
    public string? AvatarColor { get; set; }
}

public sealed class UserProfile
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Handle { get; set; }
    public string DisplayName { get; set; } = "";
    public string StationId { get; set; } = "";
    public string? AvatarColor { get; set; }
    /// <summary>
    /// An omitted createdAt reads as default(DateTimeOffset) rather than failing the read.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class UserSession
{
    public string Id { get; set; } = "";
    /// <summary>The session the request was made with.</summary>
    public bool Current { get; set; }
}

/// <summary>The <c>{error:{code,message}}</c> envelope.</summary>
public sealed class ApiError
{
    public ApiErrorBody? Error { get; set; }
}

public sealed class ApiErrorBody
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>An empty success body.</summary>
public sealed class Ok
{
}

public sealed class DeleteAccountBodyInput
{
    public string Code { get; set; } = "";
}

public sealed class AccountDeletionSchedule
{
    /// <summary>ISO date after which the account is purged.</summary>
    public string PurgeAfter { get; set; } = "";
    public int GraceDays { get; set; }
}

public sealed class PlatformConfig
{
    /// <summary>
    /// A body without bands still yields a PlatformBands, whose Broadcast is then null.
    /// </summary>
    public PlatformBands Bands { get; set; } = new();
}

public sealed class PlatformBands
{
    public BroadcastBand? Broadcast { get; set; }
}

/// <summary>The inputs of <see cref="Tuner.Core.BandPlan.FromServer"/>.</summary>
public sealed class BroadcastBand
{
    public int MinKhz { get; set; }
    public int MaxKhz { get; set; }
    public int? GridStepKhz { get; set; }
    /// <summary>
    /// Unlike the grid step and the allocation window, this is not nullable, so an omitted
    /// dialResolutionKhz reads as 0.
    /// </summary>
    public int DialResolutionKhz { get; set; }
    public int? AllocationWindowMinKhz { get; set; }
    public int? AllocationWindowMaxKhz { get; set; }
    /// <summary>
    /// This defaults to true. A band body that omits circular reads as circular, since the
    /// deserializer only sets the properties it finds.
    /// </summary>
    public bool Circular { get; set; } = true;
}

/// <summary>What the public and the member frequency rows share.</summary>
public interface IFrequencyLike
{
    string Id { get; }
    int Khz { get; }
    string Name { get; }
    string? Label { get; }
    FrequencyMode Mode { get; }
    string? OrganizationId { get; }
    bool PubliclyListable { get; }
    FrequencyStation? Station { get; }
    FrequencySuspension? Suspension { get; }
}

/// <summary>The members both frequency rows carry.</summary>
public abstract class FrequencyRow : IFrequencyLike
{
    public string Id { get; set; } = "";
    public int Khz { get; set; }
    public string Name { get; set; } = "";
    public string? Label { get; set; }
    public FrequencyMode Mode { get; set; }
    public string? OrganizationId { get; set; }
    public bool PubliclyListable { get; set; }
    public FrequencyStation? Station { get; set; }
    public FrequencySuspension? Suspension { get; set; }
}

public sealed class PublicFrequency : FrequencyRow
{
    public bool IsMember { get; set; }
}

public sealed class MyFrequency : FrequencyRow
{
    public string? OwnerId { get; set; }
    public MediaNodeStatus MediaNodeStatus { get; set; }
}

public sealed class FrequencyStation
{
    public string? Name { get; set; }
    public string? StationCallsign { get; set; }
    public string? BrandColor { get; set; }
    public StationFormat Format { get; set; }
    public string? Tagline { get; set; }
    public bool HasLogo { get; set; }
    public int LogoVersion { get; set; }
    public NowPlaying? NowPlaying { get; set; }
}

public sealed class NowPlaying
{
    public string? TrackTitle { get; set; }
    public string? TrackArtist { get; set; }
    public string? Text { get; set; }
}

public sealed class FrequencySuspension
{
    public SuspensionClass Class { get; set; }
    public string? Since { get; set; }
    public bool Reinstatable { get; set; }
    public string? DeletionScheduledAt { get; set; }
}

public sealed class FrequencyDetail
{
    /// <summary>The caller's role on the frequency; null when the caller is not a member.</summary>
    public string? MyRole { get; set; }
    public MediaNodeStatus MediaNodeStatus { get; set; }
}

/// <summary>The tune-by-number answer.</summary>
public sealed class Frequency
{
    public string Id { get; set; } = "";
    public int Khz { get; set; }
    public FrequencyMode Mode { get; set; }
}

public sealed class TuneResult
{
    public MediaNodeStatus MediaNodeStatus { get; set; }
    /// <summary>The media node's signaling path, relative to the API origin.</summary>
    public string MediaNodeAddress { get; set; } = "";
    /// <summary>The media join token.</summary>
    public string Token { get; set; } = "";
}

public sealed class Channel
{
    public string Id { get; set; } = "";
    public bool IsDefault { get; set; }
    public string? NowPlayingTag { get; set; }
}

public sealed class ListenTicketResponse
{
    public string PlaylistUrl { get; set; } = "";
    public int ExpiresInSeconds { get; set; }
    /// <summary>
    /// A health string the decoder doesn't name reads as Unknown, not as an error.
    /// </summary>
    public ListenTicketResponseStreamHealth StreamHealth { get; set; }
}

public sealed class Favorite
{
    public int Slot { get; set; }
    /// <summary>
    /// An omitted frequency reads as an empty Frequency rather than null, with Khz 0.
    /// </summary>
    public Frequency Frequency { get; set; } = new();
}

public sealed class PublicStationStats
{
    public List<StationStatsRow> Stations { get; set; } = [];
}

public sealed class MyStationStats
{
    public List<StationStatsRow> Stations { get; set; } = [];
}

public sealed class StationStatsRow
{
    public int Khz { get; set; }
    public int ListenerCount { get; set; }
    public StationLiveStage LiveState { get; set; }
}

[JsonConverter(typeof(WireEnumConverter<FrequencyMode>))]
public enum FrequencyMode { Unknown, Broadcast, Intercom }

[JsonConverter(typeof(WireEnumConverter<StationFormat>))]
public enum StationFormat { Unknown, Talk, Music }

[JsonConverter(typeof(WireEnumConverter<StationLiveStage>))]
public enum StationLiveStage { Unknown, Live, Dead_air, Interrupted, Off_air }

[JsonConverter(typeof(WireEnumConverter<SuspensionClass>))]
public enum SuspensionClass { Unknown, Non_payment, Voluntary, Conduct, Legal }

[JsonConverter(typeof(WireEnumConverter<ListenTicketResponseStreamHealth>))]
public enum ListenTicketResponseStreamHealth { Unknown, Live, Stalled }

[JsonConverter(typeof(WireEnumConverter<MediaNodeStatus>))]
public enum MediaNodeStatus { Unknown, Running, Starting, Stopping, Stopped, Failed }

public static class MediaNodeStatusExtensions
{
    /// <summary>The status as the wire spells it: "running", "starting", ...</summary>
    public static string ToWire(this MediaNodeStatus status) => WireEnumConverter<MediaNodeStatus>.Name(status);
}

/// <summary>Enums as snake_case strings: the member name in lower case; unknown text reads as 0.</summary>
public sealed class WireEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    /// <summary>
    /// This is the member name in lower case. Dead_air becomes "dead_air" and Non_payment becomes
    /// "non_payment". Unknown writes as "unknown", which reads back as Unknown.
    /// </summary>
    public static string Name(T value) => value.ToString().ToLowerInvariant();

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only a string token can match a member. A number, bool, null, object or array leaves
        // text null, and no member name is null.
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        foreach (var value in Enum.GetValues<T>())
        {
            // The comparison is ordinal and case-sensitive, so "Running" matches nothing and reads
            // as Unknown.
            if (Name(value) == text) return value;
        }
        // A converter must leave the reader on the value's last token, so an object or array is
        // skipped to its end token. A string or null is a single token and is already in place.
        if (reader.TokenType is not (JsonTokenType.String or JsonTokenType.Null)) reader.Skip();
        // Unknown is the first member, with value 0, of every enum here, so default is Unknown.
        return default;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Name(value));
}
