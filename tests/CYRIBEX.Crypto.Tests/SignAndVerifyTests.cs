/*
 * Signs with ElroroCryptoProvider or Pki and checks each result. Cases cover attached and detached
 * signatures, PKCS#7 and the simple form, whole buffers and streams read in pieces, adding a
 * signature to an earlier one, and signing a precomputed hash. Verification is tested for the
 * flags it honours (minimum signature count, policies, removing the signature) and for how it
 * reports outcomes. A bad or untrusted signature gives false plus a per-signer status, too few
 * signatures throw PkiException, and missing detached data throws ArgumentNullException. The info
 * calls report a signature's form, signers, digest and attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CYRIBEX.Crypto.Elroro;
using Xunit;

namespace CYRIBEX.Crypto.Tests
{
    public class SignAndVerifyTests
    {
        private readonly TestPki data = TestPki.Instance;
        private static readonly byte[] Text = Encoding.UTF8.GetBytes("Signed by the stand-in");

        private static byte[] Bytes(int count)
        {
            // Produces i * 7 truncated to a byte, so 37 gives 259 and becomes 3. Because 7 is odd,
            // the pattern repeats only every 256 bytes.
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7)).ToArray();
        }

        [Fact]
        public void HashIsTheSha256OfTheData()
        {
            using (var csp = data.Open())
            {
                // Hash(byte[]) returns the raw SHA-256 digest. Hash(string) hashes the UTF-8 bytes
                // and returns the digest in base64.
                Assert.Equal(SHA256.HashData(Text), csp.Hash(Text));
                Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("text"))), csp.Hash("text"));
            }
        }

        [Fact]
        public void AttachedSignatureVerifiesAndGivesBackItsData()
        {
            using (var csp = data.Open())
            {
                // Attached PKCS#7 with the certificate. DeleteSignature makes content the signed
                // bytes alone.
                var signed = csp.Sign(Text, new SignParameters { Pkcs7 = true, SendCertificate = true });
                Assert.True(csp.VerifySignature(signed, out var content, new VerifyParameters { DeleteSignature = true }));
                Assert.Equal(Text, content);
            }
        }

        [Fact]
        public void PoliciesAreHandedToTheToolkitAndFreed()
        {
            using (var csp = data.Open())
            {
                var parameters = new VerifyParameters();
                // Two policy identifiers are passed, and verification with them must still
                // succeed.
                parameters.AddPolicy("1.2.643.100.113.1");
                parameters.AddPolicy("1.2.643.100.113.2");
                Assert.True(csp.VerifySignature(csp.Sign(Text, new SignParameters()), out _, parameters));
            }
        }

        [Fact]
        public void MinimumNumberOfSignaturesIsEnforced()
        {
            using (var csp = data.Open())
            {
                var signed = csp.Sign(Text, new SignParameters());
                // A single signer cannot meet a minimum of two, and that throws INSUFFICIENT_SIGNS
                // rather than returning false. A minimum of one passes.
                var two = new VerifyParameters { Flags = VerifyFlags.VerifyMinimumSigns, MinimumSignNumber = 2 };
                Assert.Equal(PkiErrorCode.VCERT_E_INSUFFICIENT_SIGNS, Assert.Throws<PkiException>(() => csp.VerifySignature(signed, out _, two)).Error);
                Assert.True(csp.VerifySignature(signed, out _, new VerifyParameters { Flags = VerifyFlags.VerifyMinimumSigns, MinimumSignNumber = 1 }));
            }
        }

        [Fact]
        public void StreamsOfSeveralChunksSignAndVerify()
        {
            var profile = data.Profile();
            // 10000 bytes from Bytes, far more than the 1000-byte pieces read below.
            var content = Bytes(10000);
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                // The provider makes a detached PKCS#7 signature from a stream. A separate Pki
                // session on the same profile verifies it, with the data supplied again as a
                // stream.
                var detached = csp.Sign(new MemoryStream(content), new SignParameters { Pkcs7 = true, Detached = true });
                Assert.True(pki.VerifyStream(new VerifyParameters { Detached = true }, new MemoryStream(content), detached, out _, out var results));
                Assert.Equal(TestPki.Serial(data.User), results.Single().SignerCertificate.SerialNumber);

                // null means there is no earlier signature to add to, and the result is attached.
                var attached = pki.SignStream(new SignParameters(), new MemoryStream(content), null);
                // The signature is attached, so the detached argument is null and the data comes
                // back through back.
                Assert.True(pki.VerifyStream(new VerifyParameters { DeleteSignature = true }, new MemoryStream(attached), null, out var back, out _));
                Assert.Equal(content, back);

                // Reads shorter than a chunk before the end still take in the whole stream.
                var uneven = pki.SignStream(new SignParameters(), new UnevenStream(content) { Chunk = 1000 }, null);
                Assert.True(pki.VerifyStream(new VerifyParameters { DeleteSignature = true }, new UnevenStream(uneven) { Chunk = 1000 }, null, out back, out _));
                Assert.Equal(content, back);
            }
        }

        [Fact]
        public void DetachedSignatureVerifiesOnlyWithItsData()
        {
            var profile = data.Profile();
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                // Sign(string) returns a base64 detached signature over the text's UTF-8 bytes, so
                // it verifies against those bytes.
                var signature = Convert.FromBase64String(csp.Sign("text"));
                var parameters = new VerifyParameters { Detached = true };
                Assert.True(pki.VerifyMemory(parameters, Encoding.UTF8.GetBytes("text"), signature, out _, out var results));
                Assert.Equal(SignatureVerifyResult.VerifyOk, results.Single().Status);

                // Changing one letter makes VerifyMemory return false with InvalidSignature in the
                // result; it does not throw.
                Assert.False(pki.VerifyMemory(parameters, Encoding.UTF8.GetBytes("test"), signature, out _, out results));
                Assert.Equal(SignatureVerifyResult.InvalidSignature, results.Single().Status);
            }
        }

        [Fact]
        public void SignatureAddedToAnEarlierOneCarriesBothSigners()
        {
            var profile = data.Profile();
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            using (var other = Pki.Initialize(PkiType.RSA, data.Profile(owner: data.Other, key: data.OtherKey)))
            {
                var parameters = new SignParameters { Pkcs7 = true, Detached = true, SendCertificate = true };
                // User signs first. Other's SignStream takes that signature as the earlier one and
                // returns one message carrying both.
                var first = pki.SignMemory(parameters, Text, null);
                var both = other.SignStream(parameters, new MemoryStream(Text), first);
                Assert.True(pki.VerifyMemory(new VerifyParameters(), Text, both, out _, out var results));
                // Signers are compared after sorting, so their order in the results doesn't
                // matter.
                Assert.Equal(new[] { TestPki.Serial(data.User), TestPki.Serial(data.Other) }.Order(),
                    results.Select(r => r.SignerCertificate.SerialNumber).Order());
            }
        }

        [Fact]
        public void SignerTheStoreDoesNotTrustIsReported()
        {
            byte[] signed;
            // Untrusted signs on its own profile with SendCertificate, so the verifier gets the
            // signer's certificate from the message.
            using (var stranger = new ElroroCryptoProvider(PkiType.RSA, data.Profile(owner: data.Untrusted, key: data.UntrustedKey), PkiInitializeFlags.NoFlag))
            {
                signed = stranger.Sign(Text, new SignParameters { SendCertificate = true });
            }
            var profile = data.Profile();
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                // data is null because the signature is attached. The untrusted signer gives false
                // and CertificateUntrusted, and its subject is still reported.
                Assert.False(pki.VerifyMemory(new VerifyParameters(), null, signed, out _, out var results));
                Assert.Equal(SignatureVerifyResult.CertificateUntrusted, results.Single().Status);
                Assert.Equal("CN=Stranger,O=Elsewhere", results.Single().SignerCertificate.Subject);
            }
        }

        [Fact]
        public void DetachedWithoutDataIsRejected()
        {
            using (var csp = data.Open())
            {
                var signature = csp.Sign(Text, new SignParameters { Detached = true });
                // Both detached verification without data and detached signing of null throw
                // ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => csp.VerifySignature(signature, out _, new VerifyParameters { Detached = true }));
                Assert.Throws<ArgumentNullException>(() => csp.Sign((byte[])null, new SignParameters { Detached = true }));
            }
        }

        [Fact]
        public void HeadCertificateIsTheSessionsOwn()
        {
            using (var csp = data.Open())
            {
                Assert.Equal(data.User.RawData, csp.GetHeadCertificate().EncodedCertificate);
            }
        }

        [Fact]
        public void SignedHashVerifiesWithItsData()
        {
            var profile = data.Profile();
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                // SignHash over the digest from Hash gives a detached signature that verifies
                // against the original Text.
                var signature = csp.SignHash(csp.Hash(Text));
                Assert.True(pki.VerifyMemory(new VerifyParameters { Detached = true }, Text, signature, out _, out _));
                // Any text is signed as given, whatever its length.
                Assert.NotEmpty(csp.SignHash("not a digest"));
            }
        }

        [Fact]
        public void SignatureIsAttachedAndDetachedAgain()
        {
            var profile = data.Profile();
            using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
            using (var pki = Pki.Initialize(PkiType.RSA, profile))
            {
                var signature = csp.Sign(Text, new SignParameters { Pkcs7 = true, Detached = true });
                // AttachSignature puts the data into the detached signature. DetachSignature
                // splits them again, giving back the same bytes as the original signature.
                var attached = pki.AttachSignature(Text, signature);
                Assert.True(csp.VerifySignature(attached, out _, new VerifyParameters()));
                Assert.Equal(Text, csp.DetachSignature(attached, out var again));
                Assert.Equal(signature, again);
            }
        }

        [Fact]
        public void SignedInfoTellsTheFormAndTheSigner()
        {
            using (var csp = data.Open())
            {
                // The base64 from Sign(string) decodes to the simple form. PKCS#7 detached and
                // attached signatures are reported as different types.
                Assert.Equal(SignedInfoResult.SignedType.TypeSimple, csp.GetSignedInfo(Convert.FromBase64String(csp.Sign("text"))).Type);
                Assert.Equal(SignedInfoResult.SignedType.TypePKCS7Detached, csp.GetSignedInfo(csp.Sign(Text, new SignParameters { Pkcs7 = true, Detached = true })).Type);
                var info = csp.GetSignedInfo(csp.Sign(Text, new SignParameters { Pkcs7 = true }));
                Assert.Equal(SignedInfoResult.SignedType.TypePKCS7Attached, info.Type);
                var signer = info.SigInfos.Single();
                Assert.Equal("CN=Test CA,O=CYRIBEX", signer.Sender.Issuer);
                Assert.Equal(TestPki.Serial(data.User), signer.Sender.Serial);
                // The signing time must be within five minutes of now in UTC.
                Assert.Equal(DateTime.UtcNow, signer.Time.ToUniversalTime(), TimeSpan.FromMinutes(5));

                // Plain text is not a signature, so GetSignedInfo throws.
                Assert.Throws<PkiException>(() => csp.GetSignedInfo(Text));
            }
        }

        [Fact]
        public void Pkcs7InfoListsTheSigners()
        {
            using (var csp = data.Open())
            {
                // For a detached signature, Pkcs7Info reports the form and, for each signer, the
                // digest and encryption algorithm names, the serial, and the authenticated
                // attributes as text.
                var info = csp.Pkcs7Info(csp.Sign(Text, new SignParameters { Pkcs7 = true, Detached = true }));
                Assert.Equal(Pkcs7InfoResult.Pkcs7Type.TypeDetached, info.Type);
                var signer = info.Signers.Single();
                Assert.Equal("sha256", signer.Digest);
                Assert.Equal("rsaEncryption", signer.Encryption);
                Assert.Equal(TestPki.Serial(data.User), signer.Serial);
                Assert.Contains("contentType=pkcs7-data", signer.AuthAttrs);
            }
        }
    }
}
