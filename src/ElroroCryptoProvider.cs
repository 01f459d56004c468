/*
 * Wraps a Pki instance as an ICryptoProvider for hashing, signing, encryption, certificate
 * handling and building or reading CRY packages. Most public members first call VerifyDisposed and
 * then forward to the Pki, choosing the stream or in-memory variant from ElroroOptions. A CRY
 * package is built by signing each file detached, attaching the signature, zipping the results,
 * optionally encrypting the archive for one certificate and, with trace logging on, unpacking it
 * again as a check. Unpacking reverses this: a decrypt-format error marks an unencrypted archive,
 * otherwise the archive is decrypted, and then each zip entry has its signature detached. Dispose
 * releases the Pki only when this provider created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using CYRIBEX.Crypto.Elroro;


namespace CYRIBEX.Crypto
{
    public sealed class ElroroCryptoProvider : ICryptoProvider
    {
        /// <summary>
        /// Default PKI type and profile, used only by the optional parameters of Create.
        /// </summary>
        private const PkiType DefaultPkiType = PkiType.RSA;
        private const string DefaultProfile = "My";

        private readonly Pki _pki;
        private readonly ElroroOptions _options;
        /// <summary>
        /// True when this instance built the Pki itself and must dispose it; false for a Pki
        /// obtained from PkiCache.
        /// </summary>
        private readonly bool _disposePki;
        /// <summary>
        /// Set once by Dispose and read by VerifyDisposed.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Initializes a new Pki from the type, profile and flags and takes ownership of it, so
        /// Dispose releases it.
        /// </summary>
        public ElroroCryptoProvider(PkiType pkiType, string profile, PkiInitializeFlags flags,
              ElroroOptions options = null)
              : this(Pki.Initialize(pkiType, profile, flags), options, true)
        {
        }

        private ElroroCryptoProvider(Pki pki, ElroroOptions options, bool disposePki)
        {
            _pki = pki;
            // A null options argument falls back to the shared Default instance: stream-based
            // signing and encryption, memory-based decryption.
            _options = options ?? ElroroOptions.Default;
            _disposePki = disposePki;
        }

        /// <summary>
        /// Gets the Pki from PkiCache instead of creating one and passes false for ownership, so
        /// disposing this provider leaves that Pki alive.
        /// </summary>
        [Obsolete("Используйте конструктор или CspCache")]
        public static ElroroCryptoProvider Create(PkiType pkiType = DefaultPkiType,
            string profile = DefaultProfile,
            PkiInitializeFlags flags = PkiInitializeFlags.UseRegistry,
            ElroroOptions options = null)
        {
            try
            {
                Log.Crypto.Debug("PKI: Creating {0}({1}, profile: '{2}', flags: 0x{3:X})",
                    nameof(ElroroCryptoProvider), pkiType, profile, flags);
                var pki = PkiCache.Get(pkiType, profile, flags);
                Log.Crypto.Debug("PKI: {0} created", nameof(ElroroCryptoProvider));
                return new ElroroCryptoProvider(pki, options, false);
            }
            catch (Exception e)
            {
                Log.Crypto.Error(e, "PKI: Unable to create {0}", nameof(ElroroCryptoProvider));
                throw;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the flag is set before Pki.Dispose runs, so it stays set
            // even if that call throws.
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (_disposePki) _pki.Dispose();
            }
        }

        public Certificate[] AllCertificates
        {
            get
            {
                VerifyDisposed();
                return _pki.Certificates;
            }
        }

        #region Implementation of ICryptoProvider

        public byte[] Hash(byte[] data)
        {
            VerifyDisposed();
            Log.Crypto.Trace("PKI: START Hash");
            var result = _pki.HashMemory(data);
            Log.Crypto.Trace("PKI: END Hash");
            return result;
        }

        public byte[] SignHash(byte[] data)
        {
            VerifyDisposed();
            return _pki.SignHash(data);
        }

        public byte[] Sign(byte[] data, SignParameters signParameters)
        {
            VerifyDisposed();
            return _pki.SignMemory(signParameters, data, null);
        }

        public byte[] Sign(Stream data, SignParameters signParameters)
        {
            VerifyDisposed();
            return _pki.SignStream(signParameters, data, null);
        }

        /// <summary>
        /// With UseEncryptStream set, the input array is wrapped in a MemoryStream and the output
        /// stream is copied back to an array; otherwise EncryptMemory is called directly.
        /// </summary>
        public byte[] Encrypt(byte[] data, EncryptParameters encParameters)
        {
            VerifyDisposed();
            var result = default(byte[]);
            if (_options.UseEncryptStream)
            {
                using (var dataStream = new MemoryStream(data))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        _pki.EncryptStream(encParameters, dataStream, resultStream);
                        result = resultStream.ToArray();
                    }
                }
            }
            else
            {
                result = _pki.EncryptMemory(encParameters, data);
            }

            return result;
        }

        /// <summary>
        /// Same stream-or-memory choice as Encrypt, driven by UseDecryptStream, which the default
        /// options leave off, so DecryptMemory is used unless a caller enables it.
        /// </summary>
        public byte[] Decrypt(byte[] data, DecryptParameters decParameters)
        {
            VerifyDisposed();
            var result = default(byte[]);
            if (_options.UseDecryptStream)
            {
                using (var dataStream = new MemoryStream(data))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        _pki.DecryptStream(decParameters, dataStream, resultStream);
                        result = resultStream.ToArray();
                    }
                }
            }
            else
            {
                result = _pki.DecryptMemory(decParameters, data);
            }

            return result;
        }

        /// <summary>
        /// Returns the VerifyMemory result; the per-signer result collection is discarded and only
        /// the buffer VerifyMemory writes out comes back as signature.
        /// </summary>
        public bool VerifySignature(byte[] signedData, out byte[] signature,
            VerifyParameters verParameters)
        {
            var result = _pki.VerifyMemory(verParameters, null, signedData, out signature,
                out VerifyResultCollection _);

            return result;
        }

        public byte[] DetachSignature(byte[] input, out byte[] signature)
        {
            return _pki.DetachSignature(input, out signature);
        }
        #endregion


        #region Implementation of ICryptoProvider

        /// <summary>
        /// Finds the active certificate indirectly: signs a fixed UTF-8 buffer with the certificate
        /// included, verifies the output and takes the signer certificate of the first verify
        /// entry. A failed verification returns null.
        /// </summary>
        public Certificate GetHeadCertificate()
        {
            VerifyDisposed();
            var input = Encoding.UTF8.GetBytes("INPUT_TEXT_BUFFER");

            var signParams = new SignParameters { SendCertificate = true };
            var result = _pki.SignMemory(signParams, input, null);

            if (!_pki.VerifyMemory(new VerifyParameters(), null, result,
                out byte[] _, out VerifyResultCollection info))
            {
                return null;
            }

            return info[0].SignerCertificate;
        }

        public void ImportCertificate(byte[] certificate)
        {
            VerifyDisposed();
            _pki.ImportCertificate(certificate, false, false);
        }

        public void ImportUpdates(byte[] certificate)
        {
            VerifyDisposed();
            _pki.ImportUpdates(certificate);
        }

        /// <summary>
        /// Same import call as ImportCertificate, but with the second flag set to true and
        /// exportToLocalStore passed as the third.
        /// </summary>
        public void SetHeadCertificate(byte[] certificate, bool exportToLocalStore)
        {
            _pki.ImportCertificate(certificate, true, exportToLocalStore);
        }

        public void VerifyCertificate(byte[] certificate)
        {
            _pki.VerifyCertificate(certificate);
        }

        #endregion


        #region Implementation of ICryptoProvider

        public ICryFile MakeCry(ICryPackageFile[] files, Certificate certificate = null)
        {
            VerifyDisposed();

            CreateSignedZipPackage(files, out byte[] dataZip, out Dictionary<ICryPackageFile, byte[]> signatures);

            // Without a certificate the zipped archive is returned unencrypted.
            if (certificate != null)
            {
                if (certificate.SerialNumber != null)
                {
                    // Normalizes the serial number in place on the caller's certificate object
                    // before it becomes the encryption receiver; for example, "0a 1b 2c" becomes
                    // "0A:1B:2C".
                    certificate.SerialNumber = FormatSerialNumber(certificate.SerialNumber);
                }

                Log.Crypto.Trace("Encrypting CRY package for '{0}'", certificate.KeyIdentifier ?? certificate.SerialNumber);
                dataZip = EncryptPackage(dataZip, certificate);
                Log.Crypto.Trace("Generated encrypted CRY package: {0}b", dataZip.Length);
            }
            else
            {
                Log.Crypto.Trace("Won't encrypt CRY package");
                Log.Crypto.Trace("Generated unencrypted CRY package: {0}b", dataZip.Length);
            }

            // Has an effect only when trace logging is enabled, and it never throws.
            ValidatePackage(dataZip);
            var result = new ElroroCryFile(files, dataZip, signatures);
            return result;
        }

        /// <summary>
        /// Упаковывает файлы в архив и подписывает их.
        /// </summary>
        private void CreateSignedZipPackage(ICryPackageFile[] files,
            out byte[] archiveBytes,
            out Dictionary<ICryPackageFile, byte[]> signatures)
        {
            using var zipFile = new Ionic.Zip.ZipFile();
            signatures = new Dictionary<ICryPackageFile, byte[]>();
            // Signatures are made detached, so the dictionary can hold them separately and they
            // are attached to the content afterwards.
            var signParameters = new SignParameters { Detached = true };

            if (_options.UseSignStream)
            {
                // Only stream signing asks for PKCS#7 output; memory signing leaves this flag
                // unset.
                signParameters.Pkcs7 = true;
            }

            Log.Crypto.Trace("Generating CRY file using {0}/{1} method",
                _options.UseSignStream ? "SignStream" : "SignMemory",
                _options.UseEncryptStream ? "EncryptStream" : "EncryptMemory");

            foreach (var file in files)
            {
                var sign = default(byte[]);
                if (_options.UseSignStream)
                {
                    using (var stream = new MemoryStream(file.Content))
                    {
                        // The file's existing Signature, which may be null, goes in as the third
                        // argument; when it is present, its length is logged below.
                        sign = _pki.SignStream(signParameters, stream, file.Signature);
                    }
                }
                else
                {
                    sign = _pki.SignMemory(signParameters, file.Content, file.Signature);
                }

                if (file.Signature != null)
                {
                    Log.Crypto.Trace("  Signed file '{0}' ({1}b + {2}b signature) - resulting in {3}b signature",
                        file.Name, file.Content.Length, file.Signature.Length, sign.Length);
                }
                else
                {
                    Log.Crypto.Trace("  Signed file '{0}' ({1}b) - resulting in {2}b signature",
                        file.Name, file.Content.Length, sign.Length);
                }

                // Присоединяем подпись к файлу.
                var signedData = _pki.AttachSignature(file.Content, sign);
                Log.Crypto.Trace("  Attached signature to file '{0}' ({1}b) - resulting in {2}b signed file",
                    file.Name, file.Content.Length, signedData.Length);

                // Добавляем в результат файл.
                var fileNameInPackage = file.Name;
                // Entry names are limited to 12 characters, or to 29 when the name starts with
                // '#'; a null or empty name gets the 12 limit.
                var maxNameBytes = string.IsNullOrEmpty(fileNameInPackage) || fileNameInPackage[0] != '#'
                    ? 12
                    : 29;
                // An overlong name keeps its extension and its base name is cut; for example,
                // "longfilename.txt" (16 > 12) becomes "longfile" + ".txt" = "longfile.txt".
                if (fileNameInPackage.Length > maxNameBytes)
                {
                    fileNameInPackage = Path.GetFileNameWithoutExtension(file.Name) ?? file.Name;
                    var extension = Path.GetExtension(file.Name) ?? "";
                    fileNameInPackage = fileNameInPackage.Substring(0, maxNameBytes - extension.Length);
                    fileNameInPackage += extension;
                }

                // The zip entry holds the content with the signature attached, not the raw
                // content.
                zipFile.AddEntry(fileNameInPackage, signedData);

                // Keys the detached signature by file object; a file object passed twice keeps
                // only its later signature.
                signatures[file] = sign;
            }

            using (var memoryStream = new MemoryStream())
            {
                zipFile.Save(memoryStream);
                archiveBytes = memoryStream.ToArray();
            }
        }

        private byte[] EncryptPackage(byte[] inputBytes, Certificate certificate)
        {
            var encParams = new EncryptParameters();
            encParams.AddReceiver(certificate);
            byte[] result;

            if (_options.UseEncryptStream)
            {
                using (var dataStream = new MemoryStream(inputBytes))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        _pki.EncryptStream(encParams, dataStream, resultStream);
                        result = resultStream.ToArray();
                    }
                }
            }
            else
            {
                result = _pki.EncryptMemory(encParams, inputBytes);
            }

            return result;
        }

        /// <summary>
        /// Round-trips the finished package through UnpackCryPackage as a diagnostic only: the
        /// outcome is logged, and any exception, including a decryption failure, becomes a warning
        /// instead of propagating.
        /// </summary>
        private void ValidatePackage(byte[] packageBytes)
        {
            var tracingEnabled = Log.Crypto.IsTraceEnabled;
            if (tracingEnabled)
            {
                try
                {
                    var files = UnpackCryPackage(packageBytes, out CertificateInfo[] _).ToArray();

                    Log.Crypto.Trace("CRY package has been generated and it's valid");
                }
                catch (Exception e)
                {
                    Log.Crypto.Warn(e, "CRY package has been generated but it's not valid");
                }
            }
        }

        public IEnumerable<ICryPackageFile> UnpackCryPackage(byte[] cryContent)
        {
            CertificateInfo[] ignored;
            return UnpackCryPackage(cryContent, out ignored);
        }

        public IEnumerable<ICryPackageFile> UnpackCryPackage(byte[] cryContent, out CertificateInfo[] recipients)
        {
            VerifyDisposed();

            DecryptCryPackage(cryContent, out recipients, out byte[] zipData);

            // ToArray runs the lazy iterator now, so the zip and memory streams it opens are read
            // and disposed before this method returns.
            var files = UnpackCryPackageIterator(zipData).ToArray();

            return files;
        }

        /// <summary>
        /// Asks the Pki for envelope info first; a VCERT_E_DECRYPT_FORMAT error marks an
        /// unencrypted package, which is passed through unchanged with an empty recipient list.
        /// </summary>
        private void DecryptCryPackage(byte[] encryptedContent, out CertificateInfo[] recipients, out byte[] decryptedContent)
        {
            var info = default(EncryptedInfoResult);

            try
            {
                info = _pki.EncryptedMemoryInfo(encryptedContent);
            }
            catch (PkiException e)
            {
                if (e.Error == PkiErrorCode.VCERT_E_DECRYPT_FORMAT)
                {
                    Log.Crypto.Trace("CRY package is not encrypted");
                    recipients = new CertificateInfo[0];
                    decryptedContent = encryptedContent;
                    return;
                }

                if (e.Error == PkiErrorCode.VCERT_E_DECRYPT_NO_RECIPIENT)
                {
                    if (info != null)
                    {
                        var message = $"CRY package was encrypted by SN={info.Sender.Serial} for {string.Join(", ", info.Recipients.Select(x => $"SN={x.Serial}"))}. This package cannot be decrypted with current active certificate SN={GetHeadCertificate().SerialNumber}.";
                        throw new PkiOperationException(message);
                    }
                }

                throw;
            }

            // Copies the envelope recipients into CertificateInfo records holding issuer, key
            // identifier and serial.
            recipients = info.Recipients
                .Select(x => new CertificateInfo { Issuer = x.Issuer, KeyIdentifier = x.KeyId, SerialNumber = x.Serial })
                .ToArray();

            try
            {
                var decryptParams = new DecryptParameters();

                // Decryption uses default parameters; UseDecryptStream chooses the stream or the
                // memory path.
                if (_options.UseDecryptStream)
                {
                    using (var dataStream = new MemoryStream(encryptedContent))
                    {
                        using (var resultStream = new MemoryStream())
                        {
                            _pki.DecryptStream(decryptParams, dataStream, resultStream);
                            decryptedContent = resultStream.ToArray();
                        }
                    }
                }
                else
                {
                    decryptedContent = _pki.DecryptMemory(decryptParams, encryptedContent);
                }
            }
            catch (PkiException e)
            {
                // A missing-recipient error is rethrown as PkiOperationException naming the sender
                // serial, every recipient serial and the active certificate serial, which
                // GetHeadCertificate gets through its sign-and-verify round.
                if (e.Error == PkiErrorCode.VCERT_E_DECRYPT_NO_RECIPIENT)
                {
                    var message = $"CRY package was encrypted by SN={info.Sender.Serial} for {string.Join(", ", info.Recipients.Select(x => $"SN={x.Serial}"))}. This package cannot be decrypted with current active certificate SN={GetHeadCertificate().SerialNumber}.";
                    throw new PkiOperationException(message);
                }
                
                throw;
            }
        }

        private IEnumerable<ICryPackageFile> UnpackCryPackageIterator(byte[] zipData)
        {
            using (var memoryStream = new MemoryStream(zipData))
            using (var zipFile = Ionic.Zip.ZipFile.Read(memoryStream))
            {
                // Directory entries are skipped, and each file entry is extracted fully into
                // memory.
                foreach (var entry in zipFile.Where(e => !e.IsDirectory))
                {
                    byte[] bytes;
                    using (var resultStream = new MemoryStream())
                    {
                        entry.Extract(resultStream);
                        bytes = resultStream.ToArray();
                    }

                    try
                    {
                        // The signed-info result is discarded: Pki errors are logged at debug
                        // level and other errors as warnings, and neither stops the entry.
                        _pki.SignedInfoMem(bytes);
                    }
                    catch (PkiException e)
                    {
                        Log.Crypto.Debug("Failed to check CRY package file signature: " + e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Crypto.Warn(e, "Failed to check CRY package file signature");
                    }

                    var signature = default(byte[]);
                    // If detaching fails, the entry keeps its full bytes as content and gets a
                    // null signature.
                    var signedContent = bytes;

                    try
                    {
                        signedContent = _pki.DetachSignature(bytes, out signature);
                    }
                    catch (PkiException e)
                    {
                        Log.Crypto.Debug("Failed to detach CRY package file signature: " + e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Crypto.Warn(e, "Failed to detach CRY package file signature");
                    }

                    // The zip entry name is used as stored, so a name shortened during packing
                    // stays shortened.
                    var file = new CryPackageFile(entry.FileName, signedContent, signature);
                    yield return file;
                }
            }
        }
        #endregion


        #region Implementation of ICryptoProvider

        /// <summary>
        /// The certificate from GetHeadCertificate can be null when its verification fails.
        /// </summary>
        public XmlRequest CreateXmlRequest()
        {
            var certificate = GetHeadCertificate();
            return _pki.CreateXmlRequest(certificate);
        }

        public byte[] CreatePkcsRequest() => _pki.CreatePkcsRequest();

        /// <summary>
        /// The bytes go straight to the Pki, without the unencrypted-package handling that
        /// UnpackCryPackage applies.
        /// </summary>
        public EncryptedInfoResult GetEncryptedInfo(byte[] cryContent)
        {
            return _pki.EncryptedMemoryInfo(cryContent);
        }

        public SignedInfoResult GetSignedInfo(byte[] cryContent)
        {
            return _pki.SignedInfoMem(cryContent);
        }

        /// <summary>
        /// Searches with a template certificate that carries the data-encipherment key usage and
        /// the given key identifier; returns the first match, or null when none matches.
        /// </summary>
        public Certificate FindEncryptionCertificate(string keyIdentifier)
        {
            return _pki.FindCertificates(new FindParameters
                {
                    Template = new Certificate { KeyUsage = new KeyUsageExtension((uint)KeyUsages.dataEncipherment), KeyIdentifier = keyIdentifier }
                })
                .FirstOrDefault();
        }

        #endregion

        public void AddCertificate(byte[] data)
        {
            _pki.AddCertificate(new AddParameters(), data);
        }

        public void AddCrl(byte[] data)
        {
            _pki.AddCrl(new AddParameters(), data);
        }

        public Certificate ParseCert(byte[] data)
        {
            return _pki.ParseCertificate(data, (uint)FieldFlags.FIELD_ALL);
        }

        public Crl ParseCrl(byte[] data)
        {
            return _pki.ParseCrl(data, (uint)FieldFlags.FIELD_CRL_ALL);
        }

        /// <summary>
        /// Both catch blocks only log before rethrowing: Pki errors at debug level with their
        /// message, other errors as warnings with the exception.
        /// </summary>
        public Pkcs7InfoResult Pkcs7Info(byte[] data)
        {
            try
            {
                return _pki.Pkcs7InfoMem(data);
            }
            catch (PkiException e)
            {
                Log.Crypto.Debug("Failed to get PKCS#7 file info: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Crypto.Warn(e, "Failed to get PKCS#7 file info");
                throw;
            }
        }

        private void VerifyDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(typeof(ElroroCryptoProvider).FullName);
            }
        }

        /// <summary>
        /// Removes characters outside the regex class, upper-cases the rest and inserts a colon
        /// after every second character except the last; for example, "0a 1b 2c" gives "0A:1B:2C"
        /// and "ABC" gives "AB:C".
        /// </summary>
        public static string FormatSerialNumber(string serialNumber)
        {
            serialNumber = Regex.Replace(serialNumber, @"[^\da-zA-z]", string.Empty);
            serialNumber = serialNumber.ToUpper();

            var result = new StringBuilder();
            for (var i = 0; i < serialNumber.Length; i++)
            {
                var character = serialNumber[i];
                result.Append(character);

                // An odd index ends a pair (1, 3, 5 ...); the last-index check prevents a trailing
                // colon, so for length 6 index 5 gets none.
                if (i != 0 && i != serialNumber.Length - 1 && i % 2 == 1)
                {
                    result.Append(':');
                }
            }

            return result.ToString();
        }
    }
}
