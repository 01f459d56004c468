using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
    /// <summary>
    /// Contract for one toolkit session; Dispose releases the session, so instances are not
    /// expected to be used after disposal.
    /// </summary>
    public interface ICryptoProvider : IDisposable
    {
        Certificate[] AllCertificates { get; }

        byte[] Hash(byte[] data);

        byte[] SignHash(byte[] data);

        byte[] Sign(byte[] data, SignParameters signParameters);

		byte[] Sign(Stream data, SignParameters signParameters);

        byte[] Encrypt(byte[] data, EncryptParameters encParameters);

        byte[] Decrypt(byte[] data, DecryptParameters decParameters);

        /// <summary>
        /// Returns the verdict and hands back the detached signature through the out parameter; the
        /// signature is set whatever the result.
        /// </summary>
        bool VerifySignature(byte[] signedData, out byte[] signature, VerifyParameters verParameters);

        byte[] DetachSignature(byte[] input, out byte[] signature);

        Certificate GetHeadCertificate();

        void ImportCertificate(byte[] certificate);

		void ImportUpdates(byte[] certificate);

		/// <summary>
		/// exportToLocalStore decides whether the head certificate is also written to the local
		/// store, not only set for the session.
		/// </summary>
		void SetHeadCertificate(byte[] certificate, bool exportToLocalStore);

        void VerifyCertificate(byte[] certificate);

		/// <summary>
		/// When certificate is null the choice of encryption certificate is left to the
		/// implementation.
		/// </summary>
		ICryFile MakeCry(ICryPackageFile[] files, Certificate certificate = null);

		/// <summary>
		/// The recipients are returned through the out parameter alongside the unpacked files.
		/// </summary>
		IEnumerable<ICryPackageFile> UnpackCryPackage(byte[] cryContent, out CertificateInfo[] recipients);

		XmlRequest CreateXmlRequest();

		byte[] CreatePkcsRequest();

		/// <summary>
		/// Возвращает найденный по параметру сертификат с полным содержимым.
		/// <для поиска по стороке формата CN="тестpci2") выбрасывает исключение>
		/// </summary>
		Certificate FindEncryptionCertificate(string keyIdentifier);

		/// <summary>
		/// Добавить сертификат в сессию, с проверкой на цепочку в отдельном потоке <внутри проверит, но позже>
		/// </summary>
		void AddCertificate(byte[] data);

		/// <summary>
		/// Добавить список отзыва в сессию
		/// </summary>
		void AddCrl(byte[] data);

		/// <summary>
		/// Распарсить данные сертификата
		/// </summary>
		Certificate ParseCert(byte[] data);

		/// <summary>
		/// Распарсить данные списка отзывов
		/// </summary>
		Crl ParseCrl(byte[] data);

		/// <summary>
		/// Информация из шифрованного файла
		/// </summary>
		Pkcs7InfoResult Pkcs7Info(byte[] data);

	}
}
