using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using Tuner.Services;

namespace Tuner.Services;

/// <summary>
/// Radio stored presets.
/// </summary>
public sealed record FavoriteSlotInfo(int Slot, string FrequencyId, int Khz, bool Broadcast);
