/*
 * Keeps up to a fixed number of crypto providers, each built through a factory and found by a
 * generated GUID string, and disposes them when evicted, released or idle for maxAge. Every access
 * to the item list happens under syncObject, and CspCacheItem.Remove assumes its caller already
 * holds that lock. One one-shot timer is rescheduled after changes to fire when the least recently
 * used item reaches maxAge; Clean then drops every expired item and schedules the next run.
 * Creating at capacity evicts the item with the oldest LastAccess first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIBEX.Crypto
{
    public class CspCache : IDisposable
    {
        class CspCacheItem : ICspCacheItem, IDisposable
        {
            private readonly CspCache cspCache;

            public CspCacheItem(CspCache cspCache, Elroro.PkiType type, string profile, Elroro.PkiInitializeFlags flags)
            {
                this.cspCache = cspCache;
                Csp = cspCache.cspFactory.Create(type, profile, flags);
                Id = Guid.NewGuid().ToString();
                LastAccess = cspCache.timerFactory.Now;
                Type = type;
                Profile = profile;
                Flags = flags;
                Log.Crypto.Debug("CSP [{0}, {1}, {2}, {3}] created", Id, Type, Profile, Flags);
            }

            public string Id { get; }
            public DateTime LastAccess { get; set; }
            public Elroro.PkiType Type { get; }
            public string Profile { get; }
            public Elroro.PkiInitializeFlags Flags { get; }
            public ICryptoProvider Csp { get; }

            public void Remove()
            {
                cspCache.items.Remove(this);
                Csp.Dispose();
                Log.Crypto.Debug("CSP [{0}, {1}, {2}, {3}] disposed", Id, Type, Profile, Flags);
            }

            public void Dispose()
            {
                lock (cspCache.syncObject)
                {
                    // Items already evicted, released or cleaned are no longer in the list, so a
                    // repeated Dispose does nothing.
                    if (!cspCache.items.Contains(this)) return;
                    Remove();
                    cspCache.ResetTimer();
                }
            }
        }

        private readonly IList<CspCacheItem> items;
        private readonly int capacity;
        private readonly TimeSpan maxAge;
        private readonly ICspFactory cspFactory;
        private readonly ITimerFactory timerFactory;
        private readonly ITimer timer;
        private readonly object syncObject = new object();

        public CspCache(int capacity, TimeSpan maxAge)
            : this(capacity, maxAge, null)
        { }
        public CspCache(int capacity, TimeSpan maxAge, ICspFactory cspFactory)
            : this(capacity, maxAge, cspFactory, null)
        { }
        internal CspCache(int capacity, TimeSpan maxAge, ICspFactory cspFactory, ITimerFactory timerFactory)
        {
            cspFactory = cspFactory ?? new ElroroCspFactory();
            timerFactory = timerFactory ?? new ThreadingTimerFactory();
            this.cspFactory = cspFactory;
            this.maxAge = maxAge;
            this.capacity = capacity;
            this.timerFactory = timerFactory;
            items = new List<CspCacheItem>(capacity);
            // A due time of -1 ms leaves the timer stopped until the first ResetTimer.
            timer = timerFactory.Create(Clean, TimeSpan.FromMilliseconds(-1));
        }

        public ICspCacheItem Get(string id)
        {
            lock (syncObject)
            {
                var item = items.FirstOrDefault(x => x.Id == id);
                if (item == null) return null;
                // Refreshing LastAccess can change which item is oldest, so the timer is
                // rescheduled.
                item.LastAccess = timerFactory.Now;
                ResetTimer();
                return item;
            }
        }

        public ICspCacheItem Create(Elroro.PkiType type, string profile, Elroro.PkiInitializeFlags flags)
        {
            lock (syncObject)
            {
                // Capacity must be at least one, since Aggregate throws on an empty list. Example:
                // capacity 2 holding A (used 10:00) and B (10:05) evicts A before adding the new
                // item; on equal times the later list entry is chosen.
                while (items.Count >= capacity)
                {
                    var oldestItem = items.Aggregate((m, x) => m.LastAccess < x.LastAccess ? m : x);
                    oldestItem.Remove();
                }
                var item = new CspCacheItem(this, type, profile, flags);
                items.Add(item);
                ResetTimer();
                return item;
            }
        }

        public void Release(string id)
        {
            lock (syncObject)
            {
                var item = items.FirstOrDefault(x => x.Id == id);
                if (item == null) return;
                item.Remove();
            }
        }

        public void Dispose()
        {
            // Disposing the timer first stops further scheduled Clean runs before the items are
            // disposed.
            timer.Dispose();
            lock (syncObject)
            {
                while (items.Count > 0)
                {
                    items[0].Remove();
                }
            }
        }

        private void ResetTimer()
        {
            if (items.Count == 0)
            {
                timer.Change(TimeSpan.FromMilliseconds(-1));
                return;
            }
            var oldestAccess = items.Min(x => x.LastAccess);
            // Delay is the time left until the oldest item turns maxAge old: with maxAge 10 min
            // and oldest access 4 min ago the timer fires in 6 min; an item already past maxAge
            // gives a negative value, clamped to zero so the timer fires at once.
            var delay = maxAge - (timerFactory.Now - oldestAccess);
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
            timer.Change(delay);
        }

        private void Clean()
        {
            lock (syncObject)
            {
                var now = timerFactory.Now;
                // The index advances only for kept items, because Remove shifts the following
                // items down into the current slot.
                for (int i = 0; i < items.Count;)
                {
                    var item = items[i];
                    if (now - item.LastAccess < maxAge)
                    {
                        i++;
                        continue;
                    }
                    item.Remove();
                }
                ResetTimer();
            }
        }
    }
}
