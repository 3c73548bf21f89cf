/*
 * Store for the current settings, with save, delete and the backing file path.
 */
using System.Text.Json;

namespace Tuner.Services;

public interface ISettingsStore
{
    TunerSettings Current { get; }
    void Save();
    string FilePath { get; }
    void Delete();
}
