using Tuner.Core;
using Tuner.Models;

namespace Tuner.Services;

public interface IFrequencyService
{
    NetworkStatus Status { get; }
    event EventHandler<NetworkStatus>? StatusChanged;
    event EventHandler<NowPlayingUpdate>? NowPlayingChanged;
    event EventHandler? StationsChanged;

    event EventHandler? ServerDeployed;

    Task<IReadOnlyList<Station>> GetStationsAsync(CancellationToken ct = default);
    IReadOnlyList<Station> CurrentStations { get; }
    BandPlan ServerBandPlan { get; }
    Task<bool> RefreshStationStatsAsync(CancellationToken ct = default);

    Task TuneAsync(int khz, TuneIntent intent = TuneIntent.Automatic, CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);

    Task<SecretProbe> ProbeByNumberAsync(int khz, CancellationToken ct = default);
    Task<SecretJoin> JoinWithCodeAsync(int khz, string accessCode, CancellationToken ct = default);

    Task<IReadOnlyList<FavoriteSlotInfo>> GetFavoritesAsync(CancellationToken ct = default);
    /// <summary>
    /// Saving a favorite takes a frequency id, while migrating a local preset takes a kHz number.
    /// </summary>
    Task<bool> SaveFavoriteAsync(int slot, string frequencyId, CancellationToken ct = default);
    Task<bool> ClearFavoriteAsync(int slot, CancellationToken ct = default);
    Task<bool> MigrateLocalPresetAsync(int slot, int khz, CancellationToken ct = default);
    event EventHandler? FavoritesChanged;
}

/// <summary>
/// Offline is the default value.
/// </summary>
public enum NetworkStatus { Offline, Connecting, Online, Disrupted }

public enum ConflictResponse { TakeOver, WaitForLease, Stop, StopDisplaced }
public enum RefreshFailureAction { Retry, Dead }

/// <summary>
/// How a credential rotation ended: a fresh pair stored, the credential kept for a later try, or
/// the session over.
/// </summary>
public enum RefreshOutcome { Refreshed, KeepAndRetry, SessionGone }

/// <summary>
/// Automatic is the default: a tick of the dial or a re-tune, as opposed to the listener's own pick.
/// </summary>
public enum TuneIntent { Automatic, Deliberate }

/// <summary>
/// The node's reading of a station's stream. Unknown is the default: nothing has been read.
/// </summary>
public enum StreamHealth { Unknown, Live, Stalled }

/// <summary>How a refused tune-by-number reads.</summary>
public enum TuneByNumberOutcome { CodeNeeded, EmptyAir, Banned, Refused }

public enum UpdateAction { None, Optional, Mandatory }
public enum PasskeyPromptOutcome { Completed, Cancelled, NoCredential, Failed }
public enum ListenFailureAction { Retry, Displaced, Unplayable, SessionOver, Suspended }

/// <summary>
/// None is the default, so an unset probe result reads as "no code needed".
/// </summary>
public enum SecretProbe { None, CodeRequired }
/// <summary>
/// Joined is the default value, so an unset result reads as a successful join.
/// </summary>
public enum SecretJoin { Joined, WrongCode, Banned, Failed }

public enum AudioState
{
    Static,
    Connecting,
    Connected,
    Error,
    Displaced,
    Suspended
}
