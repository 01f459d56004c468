namespace CYRIBEX.Crypto
{
    /// <summary>
    /// Plain data holder for certificate identity; every property is settable and may be null,
    /// nothing is validated here.
    /// </summary>
    public sealed class CertificateInfo
    {
        /// <summary>
        ///     Имя УЦ, издавшего сертификат
        /// </summary>
        public string Issuer { get; set; }
        /// <summary>
        ///     Серийный номер сертификата
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        ///     Идентификатор ключа
        /// </summary>
        public string KeyIdentifier { get; set; }
    }
}
