/*
 * Runs asynchronous work items so that items sharing an id run one at a time, while items with
 * different ids run in parallel, optionally capped by a global limit. Enqueue counts an item as
 * queued, starts its wait on the id's one-slot semaphore, and hands it to RunAsync on the thread
 * pool. RunAsync waits for that slot and for the global gate, moves the item from queued to
 * running, and then releases everything. A single cancellation source stops all waiting and
 * running items. Counter changes raise CountsChanged, throttled while busy but always raised when
 * both counts reach zero.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace LMWebCreatorCommon
{
    public sealed class KeyedTaskManager : IDisposable
    {
        /// <summary>
        /// Holds one entry per id with pending or running work; an entry is removed when its
        /// reference count drops to zero.
        /// </summary>
        private readonly ConcurrentDictionary<string, Entry> _locks =
            new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Null when no global limit was given, meaning there is no cap across ids.
        /// </summary>
        private readonly SemaphoreSlim _globalGate;

        private readonly int _countsChangedMinIntervalMs;
        /// <summary>
        /// UTC ticks of the last throttled raise; 0 means there has been none since the last zero
        /// state.
        /// </summary>
        private long _lastCountsChangedTicks;
        /// <summary>
        /// 1 while a busy update has not yet been delivered.
        /// </summary>
        private int _countsChangedPending;
        /// <summary>
        /// 1 while a delayed flush is scheduled, so at most one flush is pending at a time.
        /// </summary>
        private int _countsChangedFlushScheduled;

        private int _queued;
        private int _running;
        private bool _disposed;

        public event EventHandler CountsChanged;

        /// <summary>
        /// A null maxGlobalParallelism means no global cap; an interval of 0 raises every busy
        /// update immediately.
        /// </summary>
        public KeyedTaskManager(int? maxGlobalParallelism = null, int countsChangedMinIntervalMs = 200)
        {
            if (maxGlobalParallelism.HasValue && maxGlobalParallelism.Value < 1)
                throw new ArgumentOutOfRangeException(nameof(maxGlobalParallelism));
            if (countsChangedMinIntervalMs < 0)
                throw new ArgumentOutOfRangeException(nameof(countsChangedMinIntervalMs));

            _globalGate = maxGlobalParallelism.HasValue
                ? new SemaphoreSlim(maxGlobalParallelism.Value, maxGlobalParallelism.Value)
                : null;

            _countsChangedMinIntervalMs = countsChangedMinIntervalMs;
        }

        public int Queued => Volatile.Read(ref _queued);
        public int Running => Volatile.Read(ref _running);

        public void Enqueue(string id, Func<CancellationToken, Task> work)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Id required.", nameof(id));
            if (work == null) throw new ArgumentNullException(nameof(work));
            if (_disposed) throw new ObjectDisposedException(nameof(KeyedTaskManager));
            if (_cts.IsCancellationRequested) throw new InvalidOperationException("Task manager is stopping.");

            Interlocked.Increment(ref _queued);
            RaiseCountsChanged();

            // The id's turn is taken here, in the order of the calls.
            Entry entry;
            // The lock makes the lookup and increment atomic against the decrement-and-remove in
            // RunAsync, so an entry cannot be removed while a new item is about to use it.
            lock (_locks)
            {
                entry = _locks.GetOrAdd(id, _ => new Entry());
                Interlocked.Increment(ref entry.RefCount);
            }
            // Starting the wait here, before Task.Run, keeps the id's turn independent of when the
            // thread pool runs the task.
            var turn = entry.Gate.WaitAsync(_cts.Token);

            // The returned task is not kept, so exceptions other than a stop-time cancellation are
            // not seen by the caller.
            Task.Run(() => RunAsync(id, entry, turn, work));
        }

        private async Task RunAsync(string id, Entry entry, Task turn, Func<CancellationToken, Task> work)
        {
            bool globalGateTaken = false;
            bool started = false;

            // Cancellation exceptions are swallowed only when this manager is stopping; a
            // cancellation raised inside the work for another reason propagates like any other
            // exception.
            try
            {
                // If cancellation arrives before the turn is granted, this throws before the inner
                // try, so the id's semaphore, never taken, is not released.
                await turn.ConfigureAwait(false);
                try
                {
                    if (_globalGate != null)
                    {
                        // Taken after the id's turn, so an item already holding its id slot may
                        // wait here for a global slot.
                        await _globalGate.WaitAsync(_cts.Token).ConfigureAwait(false);
                        globalGateTaken = true;
                    }

                    // From here on the item counts as running; the outer finally uses this flag to
                    // decide whether the item still has to leave the queued count.
                    started = true;
                    Interlocked.Decrement(ref _queued);
                    Interlocked.Increment(ref _running);
                    RaiseCountsChanged();

                    await work(_cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Released whether the work succeeds, throws, or the global wait is cancelled,
                    // so the next item for this id can proceed.
                    entry.Gate.Release();
                    if (started)
                    {
                        Interlocked.Decrement(ref _running);
                        RaiseCountsChanged();
                    }
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // normal stop
            }
            finally
            {
                // Work cancelled before its start leaves the queue too.
                if (!started)
                {
                    Interlocked.Decrement(ref _queued);
                    RaiseCountsChanged();
                }

                lock (_locks)
                {
                    // The last pending item for an id removes its entry, so ids do not pile up.
                    if (Interlocked.Decrement(ref entry.RefCount) == 0)
                        _locks.TryRemove(id, out _);
                }

                // The global slot is returned last, after the id cleanup.
                if (globalGateTaken)
                    _globalGate.Release();
            }
        }

        /// <summary>Requests cancellation for all queued and running tasks.</summary>
        public void StopAndCancel()
        {
            if (_cts.IsCancellationRequested)
                return;

            // Items still waiting for their turn or the global gate end through cancellation
            // without running; running work stops only if it observes the token.
            _cts.Cancel();
            RaiseCountsChanged();
        }

        /// <summary>
        /// Handlers run on whichever thread changes the counts, often a thread-pool thread, so UI
        /// subscribers must marshal themselves, for example with InvokeOrNot.
        /// </summary>
        private void RaiseCountsChanged()
        {
            var handler = CountsChanged;
            if (handler == null) return;

            // Always emit final zero-state so UI reliably reaches "0/0".
            if (Queued == 0 && Running == 0)
            {
                Interlocked.Exchange(ref _countsChangedPending, 0);
                // Clearing the last-raise time makes the next busy update fire at once instead of
                // being throttled.
                Interlocked.Exchange(ref _lastCountsChangedTicks, 0);
                handler(this, EventArgs.Empty);
                return;
            }

            // Debounce BUSY updates only.
            if (_countsChangedMinIntervalMs <= 0)
            {
                handler(this, EventArgs.Empty);
                return;
            }

            // Marks an update as owed; whichever path raises next clears the mark.
            Interlocked.Exchange(ref _countsChangedPending, 1);

            var nowTicks = DateTime.UtcNow.Ticks;
            var lastTicks = Interlocked.Read(ref _lastCountsChangedTicks);

            // With a 200 ms interval, a last raise at 1000 ms and a call at 1050 ms schedule one
            // flush 150 ms later, at 1200 ms.
            if (lastTicks != 0 && (nowTicks - lastTicks) / TimeSpan.TicksPerMillisecond < _countsChangedMinIntervalMs)
            {
                // The pending update is raised once the interval has passed.
                var wait = TimeSpan.FromTicks(lastTicks + _countsChangedMinIntervalMs * TimeSpan.TicksPerMillisecond - nowTicks);
                // Only the first throttled call schedules a flush; later ones just leave the
                // pending flag set.
                if (Interlocked.Exchange(ref _countsChangedFlushScheduled, 1) == 0)
                    Task.Delay(wait).ContinueWith(_ =>
                    {
                        Interlocked.Exchange(ref _countsChangedFlushScheduled, 0);
                        // Re-enters the whole method, so the flush behaves like a fresh call,
                        // including the zero-state path.
                        if (Volatile.Read(ref _countsChangedPending) == 1) RaiseCountsChanged();
                    });
                return;
            }

            // If another thread already moved the last-raise time, that thread delivers the
            // pending update and this call returns.
            if (Interlocked.CompareExchange(ref _lastCountsChangedTicks, nowTicks, lastTicks) != lastTicks)
                return;

            if (Interlocked.Exchange(ref _countsChangedPending, 0) == 1)
                handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Runs only once; it cancels first so waiting items stop, then disposes the gate and
            // the source.
            if (_disposed) return;
            _disposed = true;

            // Dispose also hard-stops processing.
            _cts.Cancel();
            _globalGate?.Dispose();
            _cts.Dispose();
        }

        private sealed class Entry
        {
            /// <summary>
            /// A single slot, so at most one item per id is past its turn at any moment.
            /// </summary>
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Counts items enqueued for this id that have not yet finished RunAsync.
            /// </summary>
            public int RefCount;
        }
    }
}
