/*
 * String helpers over ICryptoProvider that encode the text as UTF-8, pass the bytes to the
 * provider and return its bytes as Base64, while MakeCry turns an optional serial number into a
 * Certificate before delegating.
 */
using System;
using System.Text;
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
    public static class CryptoProviderExtension
    {
        /// <summary>
        /// Если в параметрах подписи не указан параметр detached, то функция возвращает закодированную подпись,
        /// которая не использует закодированный документ.
        /// </summary>
        public static string Sign(this ICryptoProvider csp, string text, SignParameters signParameters = null)
        {
            var documentBytes = Encoding.UTF8.GetBytes(text);
            // With no parameters given, the default asks for a detached signature with no
            // certificate, no chain and Pkcs7 off.
            var signature = csp.Sign(documentBytes, signParameters ?? new SignParameters { SendCertificate = false, Detached = true, Pkcs7 = false, SendChain = false });
            var base64String = Convert.ToBase64String(signature);

            return base64String;
        }

        public static string Hash(this ICryptoProvider csp, string msg)
        {
            var msgBytes = Encoding.UTF8.GetBytes(msg);
            var hash = csp.Hash(msgBytes);
            var msgHash = Convert.ToBase64String(hash);
            return msgHash;
        }

        /// <summary>
        /// A call with only a string binds here rather than to the overload below, because C#
        /// prefers the candidate that needs no default argument; this path uses the provider's
        /// SignHash.
        /// </summary>
        public static string SignHash(this ICryptoProvider csp, string msg)
        {
            var msgBytes = Encoding.UTF8.GetBytes(msg);
            var hash = csp.SignHash(msgBytes);
            var msgHash = Convert.ToBase64String(hash);
            return msgHash;
        }

        public static string SignHash(this ICryptoProvider csp, string text, SignParameters signParameters = null)
        {
            // Same defaults and the same provider Sign call as Sign above, so both return the same
            // string for the same input.
            signParameters = signParameters ?? new SignParameters { SendCertificate = false, Detached = true, Pkcs7 = false, SendChain = false };
            var documentBytes = Encoding.UTF8.GetBytes(text);
            var signature = csp.Sign(documentBytes, signParameters);
            var base64String = Convert.ToBase64String(signature);
            return base64String;
        }

        public static ICryFile MakeCry(this ICryptoProvider csp, ICryPackageFile[] files, string serialNumber = null)
        {
            Certificate signingCertificate = null;

            // A null or empty serial leaves the certificate null; otherwise a Certificate carrying
            // only the serial number is passed on.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                signingCertificate = new Certificate
                {
                    SerialNumber = serialNumber
                };
            }

            return csp.MakeCry(files, signingCertificate);
        }
    }
}
