using System.Text.Json;
using Tuner.Services.Api.Generated;

namespace ControlPlane;

/// <summary>The shape of seed.json: the stations, the accounts that exist before anyone signs
/// in, the band plan and the client-version policies.</summary>
public sealed class Seed
{
    public string Version { get; set; } = "0.0.0";
    public int NowPlayingEverySeconds { get; set; }
    public PlatformBands Bands { get; set; } = new();
    public Dictionary<string, SeedClientVersion> ClientVersions { get; set; } = [];
    public List<SeedUser> Users { get; set; } = [];
    public List<SeedFrequency> Frequencies { get; set; } = [];

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException(path + " holds no seed");
}

public sealed class SeedClientVersion
{
    public string MinVersion { get; set; } = "";
    public string FeedUrl { get; set; } = "";
}

public sealed class SeedUser
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Handle { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AvatarColor { get; set; }
}

/// <summary>A frequency row as the directory shows it, plus what only the stand-in knows.</summary>
public sealed class SeedFrequency : FrequencyRow
{
    public string? AccessCode { get; set; }
    public string? OwnerEmail { get; set; }
    public List<string> BannedEmails { get; set; } = [];
    public StationLiveStage LiveState { get; set; }
    public MediaNodeStatus MediaNodeStatus { get; set; }
    public List<NowPlaying> NowPlaying { get; set; } = [];
    public List<SeedChannel> Channels { get; set; } = [];
}

public sealed class SeedChannel
{
    public string Id { get; set; } = "";
    public bool IsDefault { get; set; }
}
