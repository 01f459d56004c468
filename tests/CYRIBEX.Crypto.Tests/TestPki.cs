using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CYRIBEX.Crypto.Elroro;
using Xunit;

// The profile list is one file that every test writes to.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYRIBEX.Crypto.Tests
{
    /// <summary>
    /// Test data made once: a CA with its CRL, the user's certificate and key, another user's, a
    /// revoked certificate (in the CRL) and one from a CA the store doesn't know. Profile() records a
    /// new profile with the user's certificate, the CA and the CRL, and puts the key into its PSE.
    /// </summary>
    public sealed class TestPki
    {
        public static readonly TestPki Instance = new TestPki();

        public readonly X509Certificate2 Ca, User, Other, Revoked, Untrusted;
        public readonly RSA UserKey = RSA.Create(2048), OtherKey = RSA.Create(2048), UntrustedKey = RSA.Create(2048);
        public readonly byte[] Crl;

        private TestPki()
        {
            // Profiles live in the configuration folder, which .NET names only once it exists.
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            var now = DateTimeOffset.UtcNow;
            Ca = MakeCa("CN=Test CA,O=CYRIBEX", now);
            User = MakeUser("CN=Test User,O=CYRIBEX", UserKey, Ca, now);
            Other = MakeUser("CN=Other User,O=CYRIBEX", OtherKey, Ca, now);
            Revoked = MakeUser("CN=Revoked User,O=CYRIBEX", RSA.Create(2048), Ca, now);
            Untrusted = MakeUser("CN=Stranger,O=Elsewhere", UntrustedKey, MakeCa("CN=Foreign CA", now), now);
            var crl = new CertificateRevocationListBuilder();
            crl.AddEntry(Revoked, now.AddHours(-1), X509RevocationReason.KeyCompromise);
            Crl = crl.Build(Ca, BigInteger.One, now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, now.AddHours(-1));
        }

        private static X509Certificate2 MakeCa(string subject, DateTimeOffset now)
        {
            var request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        }

        private static X509Certificate2 MakeUser(string subject, RSA key, X509Certificate2 ca, DateTimeOffset now)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation
                | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            var serial = new byte[8];
            RandomNumberGenerator.Fill(serial);
            serial[0] = (byte)(serial[0] & 0x7F | 0x10);
            return request.Create(ca, now.AddDays(-1), now.AddMonths(6), serial);
        }

        public static string ProfileDirectory(PkiType type, string profile)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ELRORO\\" + (type == PkiType.GOST ? "xcs" : "rcs") + "\\" + profile);
        }

        /// <summary>
        /// A new profile of the given owner (the user unless said otherwise), its key in the PSE.
        /// </summary>
        public string Profile(PkiType type = PkiType.RSA, X509Certificate2 owner = null, RSA key = null)
        {
            var name = "test-" + Guid.NewGuid().ToString("N");
            Pki.CreateProfile(type, name, (owner ?? User).RawData, new[] { Ca.RawData }, new[] { Crl });
            File.AppendAllText(Path.Combine(ProfileDirectory(type, name), "local.pse"), (key ?? UserKey).ExportPkcs8PrivateKeyPem());
            return name;
        }

        public ElroroCryptoProvider Open(ElroroOptions options = null)
        {
            return new ElroroCryptoProvider(PkiType.RSA, Profile(), PkiInitializeFlags.NoFlag, options);
        }

        /// <summary>The serial number in the form the library shows it.</summary>
        public static string Serial(X509Certificate2 certificate)
        {
            return ElroroCryptoProvider.FormatSerialNumber(certificate.SerialNumber);
        }
    }

    /// <summary>
    /// A stream over the given bytes that hands out at most Chunk bytes a read, as a network stream
    /// may, and throws an IOException on read number FailingRead.
    /// </summary>
    public sealed class UnevenStream : MemoryStream
    {
        public int Chunk = int.MaxValue, FailingRead;
        private int reads;

        public UnevenStream(byte[] data) : base(data) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (++reads == FailingRead)
                throw new IOException("read failed");
            return base.Read(buffer, offset, Math.Min(count, Chunk));
        }
    }
}
