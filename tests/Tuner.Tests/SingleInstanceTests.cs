/*
 * Checks that SingleInstance lets one holder acquire and turns a second attempt away. That second
 * copy can still wake the holder's activation callback, and Dispose frees the instance for a later
 * holder.
 */
using Tuner.Services;
using Xunit;

namespace Tuner.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void A_second_copy_is_turned_away_and_wakes_the_first()
    {
        // The mutex belongs to the thread holding it: the "other copy" runs on a thread of its own.
        var first = SingleInstance.TryAcquire();
        Assert.NotNull(first);
        try
        {
            Assert.False(OnOtherThread(() => SingleInstance.TryAcquire() is not null));

            using var woke = new ManualResetEventSlim();
            first.ListenForActivation(woke.Set);
            OnOtherThread(() => { SingleInstance.SignalPrimary(); return true; });
            Assert.True(woke.Wait(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            first.Dispose();
        }

        // After Dispose the holder reports itself released, and another thread can acquire and
        // release again.
        Assert.True(first.IsReleased);
        Assert.True(OnOtherThread(() =>
        {
            using var next = SingleInstance.TryAcquire();
            return next is not null;
        }));
    }

    /// <summary>
    /// Join waits for the thread to finish, so result holds run's value when it is returned.
    /// </summary>
    private static bool OnOtherThread(Func<bool> run)
    {
        var result = false;
        var thread = new Thread(() => result = run());
        thread.Start();
        thread.Join();
        return result;
    }
}
