namespace Tuner.Services;

using Tuner.Models;

/// <summary>
/// Presentation rules for <see cref="StationLiveStage"/>: the badge and dot the
/// station grid and discovery rows show against a station. Only
/// <see cref="StationLiveStage.Live"/> gets the green badge; dead air and
/// interruptions get amber, and every other stage shows no badge.
/// </summary>
public static class StationLiveStagePresentation
{
    public const byte FullDot = 255;
    public const byte DimDot = 140;

    /// <summary>
    /// Stages without a badge return null text and null brush, so callers must handle both being
    /// null.
    /// </summary>
    public static StationLiveStageBadge Badge(StationLiveStage stage) => stage switch
    {
        StationLiveStage.Live => new("● ON AIR", "PowerGreenBrush"),
        StationLiveStage.DeadAir => new("● DEAD AIR", "StandbyAmberBrush"),
        StationLiveStage.Interrupted => new("● INTERRUPTED", "StandbyAmberBrush"),
        _ => new(null, null),
    };

    /// <summary>
    /// Unknown keeps the full dot like Live, so a station whose stage is not known is not shown as
    /// dimmed. Only dead air, interruption and other known stages are dimmed.
    /// </summary>
    public static byte DotAlpha(StationLiveStage stage) =>
        stage is StationLiveStage.Live or StationLiveStage.Unknown ? FullDot : DimDot;
}
