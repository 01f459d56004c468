/*
 * Tests MakeCry and UnpackCryPackage. A package encrypted for the session's own certificate
 * unpacks with its files in order and each one signed, and a file's earlier signature is kept
 * beside the new one. A package with no recipient is only signed and zipped. A package made for
 * another certificate fails to unpack, and the error names both serials.
 */
using System.Linq;
using System.Text;
using CYRIBEX.Crypto.Elroro;
using Xunit;

namespace CYRIBEX.Crypto.Tests
{
    public class CryPackageTests
    {
        private readonly TestPki data = TestPki.Instance;

        /// <summary>
        /// Builds a package file from UTF-8 text. The signature stays null unless the file already
        /// carries one.
        /// </summary>
        private static CryPackageFile File(string name, string text, byte[] signature = null)
        {
            return new CryPackageFile(name, Encoding.UTF8.GetBytes(text), signature);
        }

        [Fact]
        public void EncryptedPackageUnpacksWithEachFilesSignatureAndItsRecipient()
        {
            byte[] earlier;
            // A session on Other's profile, holding Other's key, makes a detached PKCS#7 signature
            // of "second". The package below takes it as that file's earlier signature.
            using (var other = new ElroroCryptoProvider(PkiType.RSA, data.Profile(owner: data.Other, key: data.OtherKey), PkiInitializeFlags.NoFlag))
            {
                earlier = other.Sign(Encoding.UTF8.GetBytes("second"), new SignParameters { Detached = true, Pkcs7 = true });
            }
            using (var csp = data.Open())
            {
                var files = new[] { File("first.txt", "first"), File("second.txt", "second", earlier) };
                var cry = csp.MakeCry(files, csp.GetHeadCertificate());

                var unpacked = csp.UnpackCryPackage(cry.Content, out var recipients).ToArray();
                Assert.Equal(new[] { "first", "second" }, unpacked.Select(f => Encoding.UTF8.GetString(f.Content)));
                Assert.All(unpacked, f => Assert.NotEmpty(f.Signature));
                Assert.Equal(TestPki.Serial(data.User), recipients.Single().SerialNumber);
                // The file's earlier signature is kept beside the new one.
                Assert.Equal(2u, csp.GetSignedInfo(cry.GetSignatureForFile(files[1])).SignaturesTotal);
            }
        }

        [Fact]
        public void PackageWithoutRecipientIsOnlySignedAndZipped()
        {
            using (var csp = data.Open())
            {
                // The cast picks the overload taking a recipient serial. Null means no encryption,
                // so recipients comes back empty.
                var cry = csp.MakeCry(new[] { File("a.txt", "a"), File("b.txt", "b") }, (string)null);
                var unpacked = csp.UnpackCryPackage(cry.Content, out var recipients).ToArray();
                Assert.Empty(recipients);
                Assert.Equal(new[] { "a.txt", "b.txt" }, unpacked.Select(f => f.Name));
            }
        }

        [Fact]
        public void PackageForSomeoneElseNamesTheSerials()
        {
            using (var csp = data.Open())
            {
                // Other's certificate is imported so MakeCry can find it by serial. This session
                // holds only User's key, so unpacking throws.
                csp.ImportCertificate(data.Other.RawData);
                var cry = csp.MakeCry(new[] { File("a.txt", "a"), File("b.txt", "b") }, data.Other.SerialNumber);
                var e = Assert.Throws<PkiOperationException>(() => csp.UnpackCryPackage(cry.Content));
                Assert.Contains("SN=" + TestPki.Serial(data.Other), e.Message);
                Assert.Contains("SN=" + TestPki.Serial(data.User), e.Message);
            }
        }
    }
}
