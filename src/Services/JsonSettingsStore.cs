using System.IO;
using System.Text.Json;

namespace Tuner.Services;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    private readonly string _path;
    /// <summary>
    /// Never reset. After Delete, Save is a no-op for the rest of this instance's lifetime.
    /// </summary>
    private bool _erased;

    public TunerSettings Current { get; private set; }
    public string FilePath => _path;

    public JsonSettingsStore() : this(null) { }

    internal JsonSettingsStore(string? directory)
    {
        var dir = directory ?? LocalData.SettingsDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
        TunerSettings? loaded = null;
        try
        {
            if (File.Exists(_path))
                loaded = JsonSerializer.Deserialize<TunerSettings>(File.ReadAllText(_path));
        }
        catch { /* corrupt settings: start fresh rather than crash */ }

        // The file can hold "Presets": null or a different length, which overrides the
        // initializer. Both cases are normalized to six empty slots here.
        Current = loaded ?? new TunerSettings();
        Current.Presets ??= new int?[FavoritesPolicy.TunerSlots];
        if (Current.Presets.Length != FavoritesPolicy.TunerSlots) Current.Presets = new int?[FavoritesPolicy.TunerSlots];
        if (string.IsNullOrEmpty(Current.DeviceId))
        {
            // Format "N" gives 32 hex digits with no hyphens. The id only reaches disk on the next
            // Save.
            Current.DeviceId = Guid.NewGuid().ToString("N");
        }
    }

    public void Save()
    {
        if (_erased) return;                       // a save racing a delete must not resurrect the file
        try { File.WriteAllText(_path, JsonSerializer.Serialize(Current, Opts)); }
        catch { /* disk errors shouldn't take the app down */ }
    }

    public void Delete()
    {
        _erased = true;                            // debounce timer may still fire; suppress it
        // Unlike TunerSettings.ForgetSession, which keeps DeviceId, this also issues a new one.
        Current = new TunerSettings { DeviceId = Guid.NewGuid().ToString("N") }; // logout clears identity + presets
        if (File.Exists(_path)) File.Delete(_path);
    }
}
