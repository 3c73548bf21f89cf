/*
 * Value-type record pairing a label string with a brush key.
 */
namespace Tuner.Services
{
    public readonly record struct StationLiveStageBadge(string Label, string BrushKey);
}
