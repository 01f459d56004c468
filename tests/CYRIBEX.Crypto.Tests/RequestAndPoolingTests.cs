/*
 * Covers certificate requests built from the session's own certificate, and the pooling of
 * providers. CspCache hands out items with an Id and a Csp and holds at most its capacity,
 * evicting the least recently used. It disposes each provider it lets go, whether by eviction,
 * Release, age cleanup or its own Dispose. ManualClock serves as both the clock and the timer, so
 * age cleanup runs only when the test fires it.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CYRIBEX.Crypto.Elroro;
using Xunit;

namespace CYRIBEX.Crypto.Tests
{
    public class RequestAndPoolingTests
    {
        private readonly TestPki data = TestPki.Instance;

        [Fact]
        public void XmlRequestCarriesTheSessionsPublicKey()
        {
            var profile = data.Profile();
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            {
                // The XML request's PublicKey is the base64 of the user certificate's
                // SubjectPublicKeyInfo.
                Assert.Equal(Convert.ToBase64String(data.User.PublicKey.ExportSubjectPublicKeyInfo()), csp.CreateXmlRequest().PublicKey);
            }
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                var unknown = new Certificate { KeyIdentifier = "01:02", SerialNumber = "03:04" };
                // Neither this key id nor this serial is in the store, so the request fails with
                // CERT_NOT_FOUND.
                Assert.Equal(PkiErrorCode.VCERT_E_CERT_NOT_FOUND, Assert.Throws<PkiException>(() => pki.CreateXmlRequest(unknown)).Error);
            }
        }

        [Fact]
        public void PkcsRequestIsSignedForTheSessionsSubject()
        {
            using (var csp = data.Open())
            {
                // LoadSigningRequest checks the request's own signature by default, so parsing it
                // also shows it was signed by the key matching its public key.
                var request = CertificateRequest.LoadSigningRequest(csp.CreatePkcsRequest(), HashAlgorithmName.SHA256);
                Assert.Equal(data.User.SubjectName.Name, request.SubjectName.Name);
                Assert.Equal(data.User.PublicKey.ExportSubjectPublicKeyInfo(), request.PublicKey.ExportSubjectPublicKeyInfo());
            }
        }

        [Fact]
        public void CacheEvictsTheOldestAtCapacityAndClosesWhatItReleases()
        {
            var profile = data.Profile();
            // Capacity is 2 and max age is one hour, so only eviction by count is exercised here.
            using (var cache = new CspCache(2, TimeSpan.FromHours(1)))
            {
                var first = cache.Create(PkiType.RSA, profile, PkiInitializeFlags.NoFlag);
                var second = cache.Create(PkiType.RSA, profile, PkiInitializeFlags.NoFlag);
                Assert.Same(first, cache.Get(first.Id));
                // first was just used through Get, so second is the least recently used entry; it
                // is evicted and its provider disposed.
                var third = cache.Create(PkiType.RSA, profile, PkiInitializeFlags.NoFlag);
                Assert.Null(cache.Get(second.Id));
                Assert.Throws<ObjectDisposedException>(() => second.Csp.Hash(new byte[] { 1 }));
                Assert.NotEmpty(first.Csp.Hash(new byte[] { 1 }));

                cache.Release(first.Id);
                Assert.Throws<ObjectDisposedException>(() => first.Csp.Hash(new byte[] { 1 }));
                // Disposing the cache closes what it still holds. The using block then disposes it
                // a second time, which must not throw.
                cache.Dispose();
                Assert.Throws<ObjectDisposedException>(() => third.Csp.Hash(new byte[] { 1 }));
            }
        }

        [Fact]
        public void CacheCleansAwayItemsUnusedForMaxAge()
        {
            var clock = new ManualClock { Now = new DateTime(2026, 1, 1) };
            using (var cache = new CspCache(5, TimeSpan.FromMinutes(10), new ElroroCspFactory(), clock))
            {
                var used = cache.Create(PkiType.RSA, data.Profile(), PkiInitializeFlags.NoFlag);
                var unused = cache.Create(PkiType.RSA, data.Profile(), PkiInitializeFlags.NoFlag);
                // At 6 minutes, used is touched. At 12 minutes, unused has been idle 12 minutes,
                // past the 10-minute max age, while used has been idle only 6.
                clock.Now += TimeSpan.FromMinutes(6);
                cache.Get(used.Id);
                clock.Now += TimeSpan.FromMinutes(6);
                // Runs the cleanup handler the cache registered through ManualClock.Create.
                clock.Fire();
                Assert.Null(cache.Get(unused.Id));
                Assert.Throws<ObjectDisposedException>(() => unused.Csp.Hash(new byte[] { 1 }));
                Assert.Same(used, cache.Get(used.Id));
            }
        }

        [Fact]
        public void ProvidersMadeByCreateShareOnePkiUntilReleased()
        {
            var profile = data.Profile();
#pragma warning disable CS0618
            var first = ElroroCryptoProvider.Create(PkiType.RSA, profile);
            var second = ElroroCryptoProvider.Create(PkiType.RSA, profile);
#pragma warning restore CS0618
            first.Dispose();
            // The 2 certificates are the profile's user and CA certificates.
            Assert.Equal(2, second.AllCertificates.Length);
            // ReleaseAll closes the shared Pki, after which calls on second throw.
            PkiCache.ReleaseAll();
            Assert.Throws<ObjectDisposedException>(() => second.AllCertificates);
        }

        /// <summary>A clock the test moves; its timer fires when the test says.</summary>
        private sealed class ManualClock : ITimerFactory, ITimer
        {
            private Action handler;
            public DateTime Now { get; set; }
            /// <summary>
            /// Keeps the cache's handler for Fire. Change does nothing, so time moves only when the
            /// test sets Now and calls Fire.
            /// </summary>
            public ITimer Create(Action handler, TimeSpan timeout) { this.handler = handler; return this; }
            public void Change(TimeSpan timeout) { }
            public void Dispose() { }
            public void Fire() { handler(); }
        }
    }
}
