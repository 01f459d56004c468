/*
 * Wraps System.Threading.Timer as a one-shot timer: the period of -1 ms disables repeats, so the
 * handler runs once per due time on a thread-pool thread, and Change sets a new due time.
 */
using System;
using System.Threading;

namespace CYRIBEX.Crypto
{
    public class ThreadingTimer : ITimer, IDisposable
    {
        private readonly Timer timer;

        public ThreadingTimer(Action handler, TimeSpan timeout)
        {
            timer = new Timer(_ => handler(), null, timeout, TimeSpan.FromMilliseconds(-1));
        }

        void ITimer.Change(TimeSpan timeout)
        {
            timer.Change(timeout, TimeSpan.FromMilliseconds(-1));
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
