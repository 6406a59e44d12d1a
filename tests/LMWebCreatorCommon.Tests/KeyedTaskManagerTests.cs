/*
 * Exercises KeyedTaskManager with short async works: order and exclusion within one id, the global
 * limit across ids, the debounced CountsChanged event, cancellation on stop, and argument checks.
 * Each test waits for the end through IdleWhen, which listens to CountsChanged. Every wait times
 * out after 10 seconds, so a hang fails the test instead of blocking it. The first constructor
 * argument is the parallel limit and the second the debounce interval in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LMWebCreatorCommon;
using Xunit;

public class KeyedTaskManagerTests
{
    // Set when CountsChanged reports 0/0 once done() holds.
    private static ManualResetEventSlim IdleWhen(KeyedTaskManager manager, Func<bool> done)
    {
        var idle = new ManualResetEventSlim();
        // The handler is subscribed before any Enqueue, so the final 0/0 can't be raised before
        // anyone listens.
        manager.CountsChanged += (s, e) =>
        {
            // done() makes only the 0/0 that follows all expected work count, not an earlier
            // moment with both counts at zero.
            if (manager.Queued == 0 && manager.Running == 0 && done()) idle.Set();
        };
        return idle;
    }

    [Fact]
    public void Work_of_one_id_runs_in_order_one_at_a_time()
    {
        var done = new List<int>();
        int running = 0, overlaps = 0;
        using (var manager = new KeyedTaskManager())
        {
            var idle = IdleWhen(manager, () => done.Count == 200);
            for (int i = 0; i < 200; i++)
            {
                int n = i;
                // All 200 works share one id. Task.Yield makes each one finish in a later
                // continuation, so a second work started too early would push running above 1 and
                // be counted.
                manager.Enqueue("page", async token =>
                {
                    if (Interlocked.Increment(ref running) > 1) Interlocked.Increment(ref overlaps);
                    await Task.Yield();
                    lock (done) done.Add(n);
                    Interlocked.Decrement(ref running);
                });
            }

            Assert.True(idle.Wait(10000));
        }
        // The list equals 0..199 in sequence only if the works of one id ran in the order they
        // were enqueued.
        Assert.Equal(Enumerable.Range(0, 200), done);
        Assert.Equal(0, overlaps);
    }

    [Fact]
    public void At_most_maxGlobalParallelism_ids_run_at_once()
    {
        int running = 0, most = 0, finished = 0;
        // The limit is 2 across six ids, and each work holds its slot for 50 ms.
        using (var manager = new KeyedTaskManager(2))
        {
            var idle = IdleWhen(manager, () => finished == 6);
            for (int i = 0; i < 6; i++)
            {
                manager.Enqueue("page" + i, async token =>
                {
                    var now = Interlocked.Increment(ref running);
                    // The lock keeps the read and the write of most together between concurrent
                    // works.
                    lock (this) most = Math.Max(most, now);
                    await Task.Delay(50);
                    Interlocked.Decrement(ref running);
                    Interlocked.Increment(ref finished);
                });
            }

            Assert.True(idle.Wait(10000));
        }
        // A most of exactly 2 shows both that the limit is reached and that it is never exceeded.
        Assert.Equal(2, most);
    }

    [Fact]
    public void CountsChanged_is_debounced_while_busy_and_raised_at_0_0()
    {
        var seen = new List<string>();
        var release = new TaskCompletionSource<bool>();
        // A 60-second interval is far longer than the test, so busy changes after the first are
        // held back.
        using (var manager = new KeyedTaskManager(1, 60000))
        {
            manager.CountsChanged += (s, e) => { lock (seen) seen.Add(manager.Queued + "/" + manager.Running); };
            var idle = IdleWhen(manager, () => true);
            for (int i = 0; i < 5; i++)
                manager.Enqueue("page" + i, token => release.Task);
            release.SetResult(true);

            Assert.True(idle.Wait(10000));
        }
        lock (seen)
        {
            Assert.Single(seen, s => s != "0/0");
            Assert.Equal("0/0", seen.Last());
        }
    }

    [Fact]
    public void A_busy_change_held_back_by_the_debounce_is_raised_after_the_interval()
    {
        var release = new TaskCompletionSource<bool>();
        var running = new ManualResetEventSlim();
        using (var manager = new KeyedTaskManager(null, 300))
        {
            manager.CountsChanged += (s, e) => { if (manager.Running == 1) running.Set(); };
            // With no limit given and a 300 ms interval, one work is enqueued and kept running
            // until release.
            manager.Enqueue("page", token => release.Task);

            // 1/0 is raised at once; the start (0/1) comes within the interval and nothing follows it.
            Assert.True(running.Wait(5000));
            // Releasing lets the work end before Dispose.
            release.SetResult(true);
        }
    }

    [Fact]
    public void StopAndCancel_cancels_running_and_queued_work_and_refuses_more()
    {
        int cancelled = 0;
        using (var manager = new KeyedTaskManager())
        {
            var idle = IdleWhen(manager, () => true);
            for (int i = 0; i < 3; i++)
            {
                // Two works share "page", so one waits in the queue behind the other, while
                // "other" runs beside it: two running and one queued.
                manager.Enqueue(i < 2 ? "page" : "other", async token =>
                {
                    // Delay(-1) waits until the token is cancelled; the finally counts each work
                    // however it ends.
                    try { await Task.Delay(-1, token); }
                    finally { Interlocked.Increment(ref cancelled); }
                });
            }
            // The stop comes only after both running works have started, so they are cancelled
            // while in flight.
            SpinWait.SpinUntil(() => manager.Running == 2, 10000);

            manager.StopAndCancel();

            Assert.True(idle.Wait(10000));
            // Both running works are cancelled; the queued one, if its turn comes with the stop, starts cancelled.
            Assert.InRange(cancelled, 2, 3);
            Assert.Throws<InvalidOperationException>(() => manager.Enqueue("page", token => Task.CompletedTask));
        }
    }

    [Fact]
    public void Bad_arguments_and_use_after_Dispose_are_refused()
    {
        // A parallel limit of 0 and an interval of -1 are out of range; a blank id and a null work
        // are refused by Enqueue. The manager is disposed by hand here because use after Dispose
        // is the case under test.
        Assert.Throws<ArgumentOutOfRangeException>(() => new KeyedTaskManager(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new KeyedTaskManager(null, -1));
        var manager = new KeyedTaskManager();
        Assert.Throws<ArgumentException>(() => manager.Enqueue(" ", token => Task.CompletedTask));
        Assert.Throws<ArgumentNullException>(() => manager.Enqueue("page", null));
        manager.Dispose();
        Assert.Throws<ObjectDisposedException>(() => manager.Enqueue("page", token => Task.CompletedTask));
    }
}
