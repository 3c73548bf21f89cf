namespace Tuner.Services;

using Tuner.Models;
using Tuner.Services.Api.Generated;
using SuspensionClass = Tuner.Models.SuspensionClass;

/// <summary>
/// Presentation rules for <see cref="StationSuspension"/>: the card badge, the
/// dot, the detail banner and the decoding of the wire suspension class.
///
/// A suspended station is off the air, so it gets the destructive badge and a
/// dimmed dot instead of the live-stage treatment.
/// </summary>
public static class StationSuspensionPresentation
{
    public static StationSuspension? FromWire(FrequencySuspension? wire, bool capabilityAvailable)
    {
        // When the capability is unavailable, any wire suspension is ignored and the station is
        // treated as not suspended.
        if (wire is null || !capabilityAvailable)
            return null;
        return new StationSuspension(
            ClassFromWire(wire.Class),
            Since: NullIfBlank(wire.Since),
            Reinstatable: wire.Reinstatable,
            DeletionScheduledAt: NullIfBlank(wire.DeletionScheduledAt));
    }

    /// <summary>
    /// Unrecognised enum values map to Unknown rather than throwing.
    /// </summary>
    public static SuspensionClass ClassFromWire(Api.Generated.SuspensionClass wire) => wire switch
    {
        Api.Generated.SuspensionClass.Non_payment => SuspensionClass.NonPayment,
        Api.Generated.SuspensionClass.Voluntary => SuspensionClass.Voluntary,
        Api.Generated.SuspensionClass.Conduct => SuspensionClass.Conduct,
        Api.Generated.SuspensionClass.Legal => SuspensionClass.Legal,
        _ => SuspensionClass.Unknown,
    };

    /// <summary>
    /// This form matches the snake_case wire strings exactly. Null, other casing or unknown text
    /// gives Unknown.
    /// </summary>
    public static SuspensionClass ClassFromWire(string? wire) => wire switch
    {
        "non_payment" => SuspensionClass.NonPayment,
        "voluntary" => SuspensionClass.Voluntary,
        "conduct" => SuspensionClass.Conduct,
        "legal" => SuspensionClass.Legal,
        _ => SuspensionClass.Unknown,
    };

    /// <summary>Off the air is a destructive state, not a happy one.</summary>
    public static StationLiveStageBadge Badge() =>
        new("● OFF AIR", "MuteRedBrush");

    /// Dimmed. It is not transmitting.
    public static byte DotAlpha() => StationLiveStagePresentation.DimDot;

    // Suspension is checked before the live stage, so an off-air station never
    // shows a live badge or dot.

    public static StationLiveStageBadge BadgeFor(Station s) =>
        s.IsSuspended ? Badge() : StationLiveStagePresentation.Badge(s.LiveState);

    /// <summary>
    /// A suspended station is always dimmed, whatever its live stage says.
    /// </summary>
    public static byte DotAlphaFor(Station s) =>
        s.IsSuspended ? DotAlpha() : StationLiveStagePresentation.DotAlpha(s.LiveState);

    public static string BannerFor(StationSuspension? suspension)
    {
        // No suspension gives an empty banner, not null.
        if (suspension is null)
            return string.Empty;
        // Non-payment and voluntary suspensions mention reinstatement only when
        // the API says the station may be brought back.
        return suspension.Class switch
        {
            SuspensionClass.NonPayment or SuspensionClass.Voluntary => suspension.Reinstatable
                ? "This station is off the air. Its operator can bring it back."
                : "This station is off the air.",
            _ => "This station has been taken off the air by Brightwave Radio.",
        };
    }

    /// <summary>
    /// The date on which the server has scheduled the suspended station for
    /// deletion, if any.
    /// </summary>
    public static string? DeletionDeadline(StationSuspension? suspension) =>
        suspension?.DeletionScheduledAt;

    /// <summary>
    /// Blank dates become null, so whitespace is never shown as a date.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
