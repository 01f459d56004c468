/*
 * Round-trips data through ElroroCryptoProvider's Encrypt and Decrypt, and through Pki's memory
 * and stream calls, in each combination of stream and in-memory modes. Another test encrypts on a
 * second profile and reads the sender and recipient back out. Failures are checked to arrive as
 * PkiException with the toolkit's error code, or as the input stream's own IOException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CYRIBEX.Crypto.Elroro;
using Xunit;

namespace CYRIBEX.Crypto.Tests
{
    public class EncryptAndDecryptTests
    {
        private readonly TestPki data = TestPki.Instance;

        /// <summary>
        /// Returns parameters naming the same receiver times times, which lengthens a message's
        /// head without needing more certificates. With times 0 there is no receiver, and Encrypt
        /// rejects that.
        /// </summary>
        private static EncryptParameters For(Certificate receiver, int times = 1)
        {
            var parameters = new EncryptParameters();
            for (var i = 0; i < times; i++)
                parameters.AddReceiver(receiver);
            return parameters;
        }

        // The receiver by serial number, as MakeCry names it. Twelve receivers make the message's
        // head longer than the first 4096-byte chunk, so stream decryption starts over with more.
        [Theory]
        [InlineData(false, false, 1)]
        [InlineData(false, true, 1)]
        [InlineData(true, false, 1)]
        [InlineData(true, true, 1)]
        [InlineData(true, true, 12)]
        public void DataOverSeveralChunksRoundTripsInEveryMode(bool encryptStream, bool decryptStream, int receivers)
        {
            // 3 * 4096 + 123 is 12411 bytes: three whole 4096-byte chunks plus a 123-byte
            // remainder, so the last chunk is partial.
            var payload = new byte[3 * 4096 + 123];
            // A fixed seed gives the same payload on every run.
            new Random(7).NextBytes(payload);
            using (var csp = data.Open(new ElroroOptions { UseEncryptStream = encryptStream, UseDecryptStream = decryptStream }))
            {
                // The receiver is identified only by its serial number.
                var encrypted = csp.Encrypt(payload, For(new Certificate { SerialNumber = TestPki.Serial(data.User) }, receivers));
                Assert.Equal(payload, csp.Decrypt(encrypted, new DecryptParameters()));
            }
        }

        [Fact]
        public void StreamsReadUnevenlyOrFailingMidwayAreHandled()
        {
            var payload = new byte[3 * 4096 + 123];
            new Random(7).NextBytes(payload);
            using (var pki = Pki.Initialize(PkiType.RSA, data.Profile()))
            {
                var encrypted = new MemoryStream();
                // With Chunk set to 1000, the plaintext arrives in pieces that don't line up with
                // 4096-byte chunks. The result is then checked by decrypting in memory.
                pki.EncryptStream(For(new Certificate { SerialNumber = TestPki.Serial(data.User) }), new UnevenStream(payload) { Chunk = 1000 }, encrypted);
                Assert.Equal(payload, pki.DecryptMemory(new DecryptParameters(), encrypted.ToArray()));
                // The second read is the first after the message's head.
                var failing = new UnevenStream(encrypted.ToArray()) { FailingRead = 2 };
                // The stream's IOException reaches the caller as an IOException.
                Assert.Throws<IOException>(() => pki.DecryptStream(new DecryptParameters(), failing, new MemoryStream()));
            }
        }

        [Fact]
        public void MessageNamesItsSenderAndRecipient()
        {
            byte[] encrypted;
            var profile = data.Profile(owner: data.Other, key: data.OtherKey);
            using (var other = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            {
                // Other's session needs User's certificate in its store so it can encrypt for User
                // by key identifier alone.
                other.AddCertificate(data.User.RawData);
                var keyId = data.User.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier;
                encrypted = other.Encrypt(new byte[] { 1, 2, 3 }, For(new Certificate { KeyIdentifier = keyId }));
            }
            using (var pki = Pki.Initialize(PkiType.RSA, data.Profile()))
            {
                // Each decryption path fills its own DecryptResult, and both must name Other as
                // the sender.
                pki.DecryptMemory(new DecryptParameters(), encrypted, out DecryptResult inMemory);
                pki.DecryptStream(new DecryptParameters(), new MemoryStream(encrypted), new MemoryStream(), out DecryptResult asStream);
                Assert.Equal(TestPki.Serial(data.Other), inMemory.SenderCertificate.SerialNumber);
                Assert.Equal(TestPki.Serial(data.Other), asStream.SenderCertificate.SerialNumber);
            }
            using (var csp = data.Open())
            {
                // GetEncryptedInfo reports the message form, the single recipient by issuer and
                // serial, and the sender.
                var info = csp.GetEncryptedInfo(encrypted);
                Assert.Equal(EncryptedType.PKCS7, info.Type);
                var recipient = Assert.Single(info.Recipients);
                Assert.Equal(("CN=Test CA,O=CYRIBEX", TestPki.Serial(data.User)), (recipient.Issuer, recipient.Serial));
                Assert.Equal(TestPki.Serial(data.Other), info.Sender.Serial);
            }
        }

        [Fact]
        public void FailuresSurfaceWithTheToolkitsCodes()
        {
            byte[] forOther;
            using (var csp = data.Open())
            {
                Assert.Throws<ArgumentException>(() => csp.Encrypt(new byte[] { 1 }, new EncryptParameters()));
                // UnpackCryPackage passes data through on this code.
                Assert.Equal(PkiErrorCode.VCERT_E_DECRYPT_FORMAT, Assert.Throws<PkiException>(() => csp.GetEncryptedInfo(data.Crl)).Error);
                // This message is for Other, whose key this profile lacks, so decrypting it below
                // must fail with DECRYPT_NO_RECIPIENT.
                csp.AddCertificate(data.Other.RawData);
                forOther = csp.Encrypt(new byte[] { 1 }, For(new Certificate { SerialNumber = TestPki.Serial(data.Other) }));
            }
            // Each failure is checked once with in-memory decryption and once with stream
            // decryption, and both must give the same codes.
            foreach (var stream in new[] { false, true })
            {
                using (var csp = data.Open(new ElroroOptions { UseDecryptStream = stream }))
                {
                    // A CRL is not an encrypted message, so decrypting it throws.
                    Assert.Throws<PkiException>(() => csp.Decrypt(data.Crl, new DecryptParameters()));
                    var e = Assert.Throws<PkiException>(() => csp.Decrypt(forOther, new DecryptParameters()));
                    Assert.Equal(PkiErrorCode.VCERT_E_DECRYPT_NO_RECIPIENT, e.Error);
                }
            }
        }
    }
}
