using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CYRIBEX.Crypto.Elroro;
using Xunit;

namespace CYRIBEX.Crypto.Tests
{
    public class SessionAndStoreTests
    {
        private readonly TestPki data = TestPki.Instance;

        [Fact]
        public void ToolkitOfBothTypesIsPresent()
        {
            Assert.Contains(PkiType.RSA, Pki.SupportedTypes);
            Assert.True(Pki.IsSupported(PkiType.GOST));
            Assert.True(Pki.IsElroroUpToDate);
        }

        [Fact]
        public void CreatedProfileIsListed()
        {
            // Passing a type makes data.Profile create a GOST profile. It must be listed both by
            // the static GetProfiles and by an open session.
            var profile = data.Profile(PkiType.GOST);
            Assert.Contains(profile, Pki.GetProfiles(PkiType.GOST));
            using (var pki = Pki.Initialize(PkiType.GOST, profile))
            {
                Assert.Contains(profile, pki.Profiles);
            }
        }

        [Fact]
        public void SessionOpensOnProfileAndOnExplicitPaths()
        {
            var profile = data.Profile();
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            {
                // A fresh profile holds two certificates, the user's and the CA's.
                Assert.Equal(2, csp.AllCertificates.Length);
            }
            var directory = TestPki.ProfileDirectory(PkiType.RSA, profile);
            // The signed PSE and the gdbm store file are given by path inside the profile's
            // directory instead of by profile name. The third argument is null.
            using (var pki = Pki.Initialize(PkiType.RSA, "pse://signed/" + directory + "/local.pse",
                "file://" + directory + "/local.gdbm", null, PkiInitializeFlags.NoFlag))
            {
                // FindMy returns the session's own certificate, here only the user's.
                Assert.Equal(TestPki.Serial(data.User), pki.FindCertificates(new FindParameters { Flags = FindFlags.FindMy }).Single().SerialNumber);
            }
        }

        [Fact]
        public void UnknownProfileFailsWithTheToolkitsCodeAndText()
        {
            // A random GUID suffix makes sure no such profile exists.
            var e = Assert.Throws<PkiException>(() => new ElroroCryptoProvider(PkiType.RSA, "no-such-" + Guid.NewGuid(), PkiInitializeFlags.NoFlag));
            Assert.Equal(PkiErrorCode.VCERT_E_OPEN_PROFILES_KEY, e.Error);
            Assert.Equal("The profile can't be opened", e.ErrorMessage);
        }

        [Fact]
        public void CertificatesAreFilledAndFoundByTheirFields()
        {
            using (var csp = data.Open())
            {
                var user = csp.AllCertificates.Single(c => c.Subject == "CN=Test User,O=CYRIBEX");
                Assert.Equal(TestPki.Serial(data.User), user.SerialNumber);
                Assert.Equal("CN=Test CA,O=CYRIBEX", user.Issuer);
                // NotAfter is compared in UTC with a one-second tolerance.
                Assert.Equal(data.User.NotAfter.ToUniversalTime(), user.NotAfter, TimeSpan.FromSeconds(1));
                Assert.Equal(KeyUsages.digitalSignature | KeyUsages.nonRepudiation | KeyUsages.keyEncipherment | KeyUsages.dataEncipherment, user.KeyUsage.Value);
                Assert.Equal(data.User.RawData, user.EncodedCertificate);

                // The user's key may encrypt, so looking up by its key id returns the same
                // certificate.
                Assert.Equal(user.SerialNumber, csp.FindEncryptionCertificate(user.KeyIdentifier).SerialNumber);
                // The CA's key may not encrypt, so asking for its key id with that usage finds nothing.
                var ca = csp.AllCertificates.Single(c => c.Subject == "CN=Test CA,O=CYRIBEX");
                Assert.Null(csp.FindEncryptionCertificate(ca.KeyIdentifier));
            }
        }

        [Fact]
        public void StoreKeepsWhatIsAddedAndVerifiesAgainstItsCasAndCrls()
        {
            var profile = data.Profile();
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            {
                // Passes without throwing because the user certificate chains to the profile's CA
                // and is not on its CRL.
                csp.VerifyCertificate(data.User.RawData);
                // Revoked is listed on data.Crl.
                Assert.Equal(PkiErrorCode.VCERT_E_CERT_REVOKED, Assert.Throws<PkiException>(() => csp.VerifyCertificate(data.Revoked.RawData)).Error);
                // Untrusted's issuer is not a CA in this store.
                var untrusted = Assert.Throws<PkiException>(() => csp.VerifyCertificate(data.Untrusted.RawData));
                Assert.Equal(PkiErrorCode.VCERT_E_CERT_UNTRUSTED, untrusted.Error);
                // The session's last error carries the place it was raised.
                Assert.Contains("core.c", untrusted.FileText);

                // These calls persist in the profile, so the next session sees four certificates:
                // user, CA, Other and Untrusted.
                csp.ImportCertificate(data.Other.RawData);
                csp.AddCertificate(data.Untrusted.RawData);
                csp.ImportUpdates(data.Crl);
                csp.AddCrl(data.Crl);
            }
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            {
                Assert.Equal(4, csp.AllCertificates.Length);
                // With true, the new head certificate also appears in the current user's My store,
                // which is checked next by thumbprint.
                csp.SetHeadCertificate(data.Other.RawData, true);
            }
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == data.Other.Thumbprint);
            }
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                // FindMy now returns Other as the session's own certificate.
                Assert.Equal(TestPki.Serial(data.Other), pki.FindCertificates(new FindParameters { Flags = FindFlags.FindMy }).Single().SerialNumber);
                // An unknown serial gives an empty result rather than an exception.
                Assert.Empty(pki.FindCertificates(new FindParameters { Template = new Certificate { SerialNumber = "01:02:03" } }));
            }
        }

        [Fact]
        public void ParsesCertificatesAndCrls()
        {
            using (var csp = data.Open())
            {
                Assert.Equal("CN=Stranger,O=Elsewhere", csp.ParseCert(data.Untrusted.RawData).Subject);
                var crl = csp.ParseCrl(data.Crl);
                Assert.Equal("CN=Test CA,O=CYRIBEX", crl.Issuer);
                Assert.Equal(TestPki.Serial(data.Revoked), crl.RevCerts.Single().SerialNumber);
                // Each parser rejects the other's kind of data with its own DAMAGED code.
                Assert.Equal(PkiErrorCode.VCERT_E_CRL_DAMAGED, Assert.Throws<PkiException>(() => csp.ParseCrl(data.User.RawData)).Error);
                Assert.Equal(PkiErrorCode.VCERT_E_CERT_DAMAGED, Assert.Throws<PkiException>(() => csp.ParseCert(data.Crl)).Error);
            }
        }
    }
}
