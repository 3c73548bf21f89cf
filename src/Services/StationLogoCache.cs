namespace Tuner.Services;

using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Process wide cache of decoded station logos, shared by every grid card,
/// discovery row and now-playing slip. It owns both the download and the decode,
/// so concurrent requests for one URL share a single load.
///
/// Bounded: once more than <see cref="Capacity"/> entries are held, the least
/// recently used one is evicted.
///
/// A URL that fails to load becomes a negative entry, so repeated requests do not
/// hit the network again until <see cref="FailureTtl"/> has passed.
/// </summary>
public static class StationLogoCache
{
    internal const int Capacity = 64;
    internal static readonly TimeSpan FailureTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The failure expiry reads time only through this delegate, so it can be replaced.
    /// </summary>
    internal static Func<DateTimeOffset> Now = () => DateTimeOffset.UtcNow;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private sealed class Entry
    {
        public ImageSource? Image;
        public long LastUsed;
        public DateTimeOffset? FailedAt;
    }

    private static readonly Dictionary<string, Entry> Cache = [];
    private static readonly Dictionary<string, Task<ImageSource?>> InFlight = [];
    private static readonly object Gate = new();
    /// <summary>
    /// This is a use counter, not a time. Eviction compares only these stamps, and every recall or
    /// store takes the next value.
    /// </summary>
    private static long _clock;

    public static Task<ImageSource?> GetAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return Task.FromResult<ImageSource?>(null);

        // The recall and the in-flight check share one lock, so two callers asking for the same
        // URL get the same task.
        lock (Gate)
        {
            if (TryRecall(url, out var cached))
                return Task.FromResult(cached);
            if (InFlight.TryGetValue(url, out var pending))
                return pending;
            var task = LoadAsync(url);
            InFlight[url] = task;
            return task;
        }
    }

    private static async Task<ImageSource?> LoadAsync(string url)
    {
        ImageSource? image = null;
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            image = Decode(bytes);
        }
        catch
        {
            // A logo that fails to load is remembered as a negative entry below.
        }

        // Storing the result and dropping the in-flight task happen under one lock, so a caller
        // always finds one or the other.
        lock (Gate)
        {
            Remember(url, image);
            InFlight.Remove(url);
            return image;
        }
    }

    internal static bool TryRecall(string url, out ImageSource? image)
    {
        image = null;
        if (!Cache.TryGetValue(url, out var entry))
            return false;

        if (entry.FailedAt is { } failedAt)
        {
            // Only failed entries expire. After five minutes the entry is removed and the caller
            // loads again. Successful logos leave only through eviction.
            if (Now() - failedAt >= FailureTtl)
            {
                Cache.Remove(url);
                return false;
            }
        }

        // Negative entries are refreshed too, so they count toward Capacity like images do.
        entry.LastUsed = ++_clock;
        image = entry.Image;
        return true;
    }

    internal static void Remember(string url, ImageSource? image)
    {
        Cache[url] = new Entry
        {
            Image = image,
            LastUsed = ++_clock,
            FailedAt = image is null ? Now() : null,
        };
        // With 65 entries, the one with the lowest stamp goes. The entry just stored holds the
        // highest stamp, so it is never the one removed.
        while (Cache.Count > Capacity)
        {
            string? victim = null;
            long oldest = long.MaxValue;
            foreach (var (key, entry) in Cache)
            {
                if (entry.LastUsed < oldest)
                {
                    oldest = entry.LastUsed;
                    victim = key;
                }
            }

            if (victim is null)
                break;
            Cache.Remove(victim);
        }
    }

    internal static int CachedCount
    {
        get
        {
            lock (Gate)
                return Cache.Count;
        }
    }

    internal static void Clear()
    {
        lock (Gate)
        {
            Cache.Clear();
            InFlight.Clear();
            _clock = 0;
        }
    }

    private static ImageSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed on return.
        // Freeze allows use from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
