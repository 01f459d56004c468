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
            // UTC, so that a clock change or daylight-saving shift leaves CspCache's expiry alone.
            get { return DateTime.UtcNow; }
        }
    }
}
