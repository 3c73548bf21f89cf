using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tuner.Services;

/// <summary>Persisted as JSON in the app dir. Schema matches the web client's prefs
/// where they overlap (freq/vol/presets, key per freqEvents.ts), plus window positions
/// and the auth session the native clients share.</summary>
public sealed class TunerSettings
{
    /// <summary>
    /// The shared frequency is stored in integer units and starts at 121500.
    /// </summary>
    public int Freq { get; set; } = 121500;
    public int Vol { get; set; } = 70;
    public int?[] Presets { get; set; } = new int?[FavoritesPolicy.TunerSlots];
    public int? LastStationKhz { get; set; }
    public bool Mini { get; set; }
    public bool Pinned { get; set; }
    public WindowPosition? MiniPos { get; set; }
    public WindowPosition? MainPos { get; set; }

    // ---- auth session (shared with the web client's CP_TOKEN/CP_EMAIL) -----------------
    [JsonIgnore]
    public string? RefreshToken { get; set; }
    /// <summary>Stored DPAPI-protected and base64-encoded.</summary>
    [JsonPropertyName("RefreshTokenProtected")]
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RefreshTokenProtected
    {
        // Encrypts again on every serialization. If TryProtect yields null, WhenWritingNull leaves
        // the key out of the file.
        get => DataProtection.TryProtect(RefreshToken);
        set
        {
            var plain = DataProtection.TryUnprotect(value);
            // Whatever order the two keys appear in, a protected value that decrypts wins. The
            // legacy setter only fills RefreshToken while it is still null.
            if (plain != null) RefreshToken = plain;   // keep the legacy value on failure
        }
    }

    /// <summary>Legacy cleartext token, read only to migrate into the protected field.</summary>
    [JsonPropertyName("RefreshToken")]
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RefreshTokenLegacy
    {
        // Always null, so WhenWritingNull never writes the cleartext key back. The first Save
        // after loading a legacy file drops it.
        get => null;
        set { if (RefreshToken is null) RefreshToken = value; }
    }

    public string ControlPlaneUrl { get; set; } = "https://control.example";

    /// <summary>Stable per-install id.</summary>
    public string DeviceId { get; set; } = "";
    public string? Email { get; set; }
    public bool FavoritesMigrated { get; set; }

    /// <summary>Logout: purge the session and the signed-in data (presets, last station)
    /// so the account can't be identified after sign-out; keep the device id.</summary>
    public void ForgetSession()
    {
        RefreshToken = null;
        Email = null;
        // Six slots, the length JsonSettingsStore enforces on load.
        Presets = new int?[FavoritesPolicy.TunerSlots];
        LastStationKhz = null;
    }

    public sealed class WindowPosition { public int X { get; set; } public int Y { get; set; } }
}
