using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Tuner.Services;

/// <summary>
/// One running copy per user: a named mutex is the guard, and a named pipe carries the wake-up a
/// second launch sends before it exits.
/// </summary>
public sealed partial class SingleInstance : IDisposable
{
    // Per user: another account on the same machine runs its own copy.
    private static readonly string Name = "Tuner.SingleInstance." + Environment.UserName;
    private static readonly string MutexName = @"Local\" + Name;
    private static readonly string PipeName = Name;

    /// <summary>How long a second launch tries to reach the running copy.</summary>
    private static readonly TimeSpan SignalTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The guard this process holds, for <see cref="AllowForegroundHandover"/>.</summary>
    private static SingleInstance? _held;

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _listening = new();
    private int _released;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>True once the guard is given up: disposed, or handed over to an updated copy.</summary>
    public bool IsReleased => Volatile.Read(ref _released) == 1;

    /// <summary>The guard, or null when another copy already holds it.</summary>
    public static SingleInstance? TryAcquire()
    {
        var mutex = new Mutex(false, MutexName);
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder ended without releasing it (a crash, or an updater's hard exit):
            // the guard is ours.
            owned = true;
        }
        if (!owned)
        {
            mutex.Dispose();
            return null;
        }
        return _held = new SingleInstance(mutex);
    }

    /// <summary>Wakes the running copy; a copy that can't be reached is left be.</summary>
    public static void SignalPrimary()
    {
        // This launch has the user's foreground right; lend it to the copy it wakes.
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(AsfwAny);
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect((int)SignalTimeout.TotalMilliseconds);
            pipe.WriteByte(1);
            pipe.Flush();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            HlsAudioPlayer.Log($"single instance: could not wake the running copy — {ex.GetType().Name}");
        }
    }

    /// <summary>Runs <paramref name="activate"/> (on a pool thread) each time a later launch
    /// signals, until the guard is released.</summary>
    public void ListenForActivation(Action activate)
    {
        var ct = _listening.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct);
                    // The byte is only the knock; a client that hung up without it still counts.
                    var knock = new byte[1];
                    _ = await server.ReadAsync(knock, ct);
                    activate();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    HlsAudioPlayer.Log($"single instance: activation listener — {ex.GetType().Name} {ex.Message}");
                    try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }, ct);
    }

    /// <summary>Raises <paramref name="hwnd"/> to the foreground; false when Windows refuses.</summary>
    public static bool TrySetForeground(nint hwnd) =>
        OperatingSystem.IsWindows() && hwnd != 0 && SetForegroundWindow(hwnd);

    /// <summary>
    /// Before this copy hands over to its successor (an update's relaunch): lets any process take
    /// the foreground, and gives up the guard so the successor starts while this one is still
    /// quitting.
    /// </summary>
    public static void AllowForegroundHandover()
    {
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(AsfwAny);
        _held?.Dispose();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 1) return;
        Interlocked.CompareExchange(ref _held, null, this);
        _listening.Cancel();
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Released off the owning thread: closing the handle below still frees the name.
        }
        _mutex.Dispose();
    }

    private const uint AsfwAny = unchecked((uint)-1);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hWnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AllowSetForegroundWindow(uint dwProcessId);
}
