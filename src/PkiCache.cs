/*
 * Holds one Pki per combination of type, profile and flags, creating it on first request under a
 * lock and handing the same instance to later callers. The cache owns these instances: ReleaseAll,
 * also run when the AppDomain unloads, disposes them all and empties the cache, after which Get
 * initializes fresh ones.
 */
using System;
using System.Collections.Generic;
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
    public static class PkiCache
    {
        private static readonly object CacheLock = new object();
        private static readonly Dictionary<PkiCacheKey, Pki> Cache = new Dictionary<PkiCacheKey, Pki>();

        static PkiCache()
        {
            AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
        }

        internal static Pki Get(Elroro.PkiType type, string profile, Elroro.PkiInitializeFlags flags)
        {
            lock (CacheLock)
            {
                var key = new PkiCacheKey(type, profile, flags);
                if (!Cache.TryGetValue(key, out var pki))
                {
                    Log.Crypto.Debug("PKI: Creating new Pki({0}, \"{1}\", {2})", type, profile, flags);
                    // If Initialize throws, nothing is added and the next Get for this key tries
                    // again.
                    pki = Pki.Initialize(type, profile, flags);
                    Cache.Add(key, pki);
                }
                return pki;
            }
        }

        public static void ReleaseAll()
        {
            Log.Crypto.Debug("PKI: Releasing all Pkis");
            lock (CacheLock)
            {
                foreach (var pki in Cache.Values)
                {
                    pki.Dispose();
                }
                Cache.Clear();
            }
            Log.Crypto.Debug("PKI: All Pkis were released");
        }

        private static void OnDomainUnload(object sender, EventArgs e) => ReleaseAll();
    }
}
