using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace Callaro
{

    /// <summary>
    /// Used to ensure actions being sent across the network are performed on a at most once-per-time-period basis,
    /// regardless of how fast <see cref="AddAction(T[])"/> is called. This makes for increased, but more uniform, latency.
    /// Actions will be batched and dispatched as a single update.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Debouncer<T> : IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<T> actions = new List<T>();
        private readonly TimeSpan delay;
        private Task t;
        private readonly Action<List<T>> action;
        private readonly bool throttle;
        private DateTime due;
        private CancellationTokenSource cts;

        /// <summary>
        /// Creates a new instance of an <see cref="Debouncer"/>.
        /// </summary>
        /// <param name="delayMillis">The maximum interval between actions being sent.</param>
        /// <param name="isThrottle">Whether the <see cref="Debouncer"/> should behave normally, or as a true-throttle.</param>
        /// <param name="broadcast">The method to call when actions are ready to be sent.</param>
        public Debouncer(int delayMillis, bool isThrottle, Action<List<T>> broadcast)
        {
            delay = TimeSpan.FromMilliseconds(delayMillis);
            action = broadcast;
            throttle = isThrottle;
        }

        /// <summary>
        /// Clearing happens after the callback, so the callback must not keep the list; the same
        /// list instance is reused for later batches. A callback that throws still clears it.
        /// </summary>
        private void BroadcastActions(List<T> actions)
        {
            this.cts = null;
            try { action?.Invoke(actions); }
            finally { actions.Clear(); }
        }

        /// <summary>
        /// Release all pending actions. Used in message ordering.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method ensures channel message ordering.
        /// </para>
        /// </remarks>
        public void ReleasePendingActions()
        {
            // Cancelling ends the wait, so the pending batch is sent at once.
            lock (_lock)
            {
                this.cts?.Cancel();
                this.cts = null;
            }
        }

        public void AddAction(params T[] newActions)
        {
            CancellationToken token;
            lock (_lock)
            {
                actions.AddRange(newActions);
                // In throttle mode the due time is fixed when the batch starts, so a batch goes
                // out at most 25 ms after its first action; otherwise every add pushes the
                // deadline back.
                if (t != null)
                {
                    // Pending task exists
                    if (!throttle)
                    {
                        // Reset timer if not in throttle mode
                        due = DateTime.Now + delay;
                    }
                    return;
                }
                else
                {
                    // No task exists yet
                    due = DateTime.Now + delay;
                    this.cts = new CancellationTokenSource();
                    token = cts.Token;
                    t = Task.Run(async () =>
                    {
                        // The delay is recomputed after each wake because non-throttle adds can
                        // move the due time later; a release ends the wait.
                        int remainingMs = (int)(due - DateTime.Now).TotalMilliseconds;
                        while (remainingMs > 0)
                        {
                            try
                            {
                                await Task.Delay(remainingMs, token);
                            }
                            catch (TaskCanceledException) { break; }
                            remainingMs = (int)(due - DateTime.Now).TotalMilliseconds;
                        }
                        // Completed; do not reset timer when due passes
                        lock (_lock)
                        {
                            // Broadcast and reset of t happen under the lock, so an action added
                            // meanwhile either joins this batch or starts a new task.
                            try { BroadcastActions(actions); }
                            finally { t = null; }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Deletes any actions waiting for broadcast.
        /// </summary>
        public void Dispose()
        {
            // Only pending actions are cleared; a running task still fires once with an empty
            // list.
            lock (_lock)
            {
                actions.Clear();
            }
        }
    }


}
