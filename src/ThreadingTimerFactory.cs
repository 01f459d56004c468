using System;

namespace CYRIBEX.Crypto
{
    public class ThreadingTimerFactory : ITimerFactory
    {
        public ITimer Create(Action handler, TimeSpan timeout)
        {
            return new ThreadingTimer(handler, timeout);
        }

        public DateTime Now
        {
            // Local time is used; a clock change shifts expiry computations in CspCache.
            get { return DateTime.Now; }
        }
    }
}
