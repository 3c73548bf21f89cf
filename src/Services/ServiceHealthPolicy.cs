using System.Net;

namespace Tuner.Services;

/// <summary>What counts as the service being at fault, shown as a DISRUPTED network.</summary>
public static class ServiceHealthPolicy
{
    /// <summary>A dropped realtime socket counts as a service fault only once it has stayed down
    /// this long.</summary>
    public static readonly TimeSpan RealtimeGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The node's stream health speaks of the station, not of the service: a stalled stream is
    /// a station whose encoder stopped, shown as its own readout, so no reading is a service fault.
    /// </summary>
    public static bool HealthIsServiceFault(StreamHealth health) => false;

    /// <summary>
    /// A mint the service could not answer (5xx, or a transport failure read as 503) is the
    /// service's fault; a refusal (conflict, not a member, suspended, rate limited) is not.
    /// </summary>
    public static bool MintFailureIsServiceFault(HttpStatusCode status, string? code) =>
        (int)status >= 500;
}
