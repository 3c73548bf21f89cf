using System.IO;

namespace Tuner.Services;

/// <summary>"Forget this device": removes what this app wrote to disk — the settings
/// directory and the log directory, nothing else on the machine.</summary>
public static class LocalData
{
    /// <summary>Settings directory.</summary>
    public static string SettingsDirectory
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tuner");
        }
    }

    /// <summary>Log directory.</summary>
    public static string LogDirectory
    {
        get
        {
            // Local, not roaming, app data: the same folder name under a different root, so both
            // must be removed.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tuner");
        }
    }

    /// <summary>Removes the two directories recursively.</summary>
    public static void RemoveAll()
    {
        RemoveAll(SettingsDirectory, LogDirectory);
    }

    internal static void RemoveAll(params string[] directories)
    {
        foreach (var directory in directories)
        {
            try
            {
                // A missing directory is skipped, so repeated calls do nothing.
                if (Directory.Exists(directory))
                {
                    // A failure partway leaves the rest of that tree; the next directory is still
                    // tried.
                    Directory.Delete(directory, true);
                }
            }
            catch
            {
                // A file held open — never fatal.
            }
        }
    }
}
