/*
 * Builds a small RSA PKI with System.Security.Cryptography: a self-signed CA, a user certificate
 * that CA issues, and a CRL from the CA that revokes nothing. The profile and the user's key are
 * written before ElroroCryptoProvider opens the profile, and the order matters. One provider
 * inside the using block serves every later call, and disposing it closes the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CYRIBEX.Crypto;
using CYRIBEX.Crypto.Elroro;

// Makes a CA, a certificate and its key, records them as the profile "example", then signs,
// verifies, packs and unpacks through the library.
const string profile = "example";
// Both certificates start one day before this instant, so they are already valid when the profile
// is opened.
var now = DateTimeOffset.UtcNow;

var caRequest = new CertificateRequest("CN=Example CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
// Marks the certificate as a CA with no path length limit, and the extension is critical. The 0 is
// ignored because the limit flag is false.
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));

var key = RSA.Create(2048);
var request = new CertificateRequest("CN=Example User", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
// Signed with the CA's key. The four bytes become the user certificate's serial number, and its
// six months end before the CA's one year.
var user = request.Create(ca, now.AddDays(-1), now.AddMonths(6), new byte[] { 0x11, 0x22, 0x33, 0x44 });
// The builder holds no entries, so this CRL revokes nothing. It carries CRL number 1 and a next
// update seven days on.
var crl = new CertificateRevocationListBuilder().Build(ca, BigInteger.One, now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

Pki.CreateProfile(PkiType.RSA, profile, user.RawData, new[] { ca.RawData }, new[] { crl });
// The key goes into the profile's PSE (see README).
var pse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELRORO\\rcs\\" + profile, "local.pse");
// AppendAllText adds the PEM-encoded PKCS#8 key to the end of local.pse under the application data
// folder, creating the file if it is absent.
File.AppendAllText(pse, key.ExportPkcs8PrivateKeyPem());

using (var csp = new ElroroCryptoProvider(PkiType.RSA, profile, PkiInitializeFlags.NoFlag))
{
    var me = csp.GetHeadCertificate();
    Console.WriteLine($"Profile '{profile}': {me.Subject}, serial {me.SerialNumber}");

    // SendCertificate puts the signer's certificate into the signed message.
    var signed = csp.Sign(Encoding.UTF8.GetBytes("Hello, world"), new SignParameters { SendCertificate = true });
    // With DeleteSignature set, content is the signed text without its signature, and that text is
    // printed next.
    var valid = csp.VerifySignature(signed, out var content, new VerifyParameters { DeleteSignature = true });
    Console.WriteLine($"Signed and verified: {valid}, text '{Encoding.UTF8.GetString(content)}'");

    var files = new ICryPackageFile[]
    {
        new CryPackageFile("first.txt", Encoding.UTF8.GetBytes("first file"), null),
        new CryPackageFile("second.txt", Encoding.UTF8.GetBytes("second file"), null),
    };
    // Encrypts for the session's own certificate, so this same session can unpack the package
    // below.
    var cry = csp.MakeCry(files, me);
    Console.WriteLine($"CRY package for serial {me.SerialNumber}: {cry.Content.Length} bytes");
    var unpacked = csp.UnpackCryPackage(cry.Content, out var recipients);
    foreach (var file in unpacked)
    {
        // Signature may be null, and it is then printed as 0 bytes.
        Console.WriteLine($"  {file.Name}: '{Encoding.UTF8.GetString(file.Content)}', signature {file.Signature?.Length ?? 0} bytes");
    }
    Console.WriteLine("  encrypted for: " + string.Join(", ", recipients.Select(r => r.SerialNumber)));
}
