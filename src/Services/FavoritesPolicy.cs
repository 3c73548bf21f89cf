namespace Tuner.Services;

/// <summary>
/// Pure mapping and migration rules for the channel favorites (the six tuner-panel presets the
/// signed-in operator manages server-side):
/// <list type="bullet">
/// <item><b>Broadcast+audio is the preset universe.</b> A one-way visitor link is monitor-only, so
/// the row stays network-owned but never becomes a local button or a recall target.</item>
/// <item><b>One-time migration</b>: a signed-in account with NO server rows adopts any real local
/// presets. Once the account has rows, local presets are NEVER applied over them.</item>
/// </list>
/// </summary>
public static class FavoritesPolicy
{
    public const int TunerSlots = 6;

    /// <summary>The recallable presets from server rows (one-way links are monitor-only).</summary>
    public static int?[] ToPresetSlots(IEnumerable<FavoriteSlotInfo> rows)
    {
        // Slots with no qualifying row stay null.
        var slots = new int?[TunerSlots];
        foreach (var row in rows)
        {
            // Rows outside slots 1..6 or not broadcast are skipped; if two rows share a slot, the
            // later one wins.
            if (row.Slot is >= 1 and <= TunerSlots && row.Broadcast)
            {
                slots[row.Slot - 1] = row.Khz;
            }
        }
        return slots;
    }

    /// <summary>
    /// The migration writes to perform: local presets to adopt into an account with NO server
    /// rows. Empty when the account already has rows (local presets are discarded, never applied
    /// over them) or when there are no local presets. Deterministic slot order, 1..6.
    /// </summary>
    public static IReadOnlyList<(int Slot, int Khz)> PlanMigration(
        int?[] localPresets,
        IReadOnlyCollection<FavoriteSlotInfo> serverRows)
    {
        // Any server row blocks adoption, even a one-way link that produces no button.
        if (serverRows.Count > 0)
        {
            return Array.Empty<(int, int)>();
        }
        var plan = new List<(int, int)>();
        // Entries past six are ignored and a shorter array is fine. Example: {null, 96500, null,
        // 101100} plans (2, 96500) and (4, 101100).
        for (var i = 0; i < Math.Min(localPresets.Length, TunerSlots); i++)
        {
            if (localPresets[i] is { } khz)
            {
                plan.Add((i + 1, khz));
            }
        }
        return plan;
    }
}
