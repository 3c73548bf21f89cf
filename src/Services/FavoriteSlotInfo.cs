namespace Tuner.Services;

/// <summary>
/// Radio stored presets.
/// </summary>
public sealed record FavoriteSlotInfo(int Slot, string FrequencyId, int Khz, bool Broadcast);
