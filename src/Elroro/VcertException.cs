/*
 * Turns failures from the native vcert layer into an exception that carries a numeric code and the
 * text for that code. The code path asks the VcertInterop instance for the text of the code, and
 * the other two constructors take a fixed or caller-supplied text instead. Message is overridden
 * to return the stored text. Error exposes the raw uint code, and VCertErrorCode names the known
 * values so callers can compare against them after a cast. All three constructors are internal, so
 * only this assembly can raise it.
 */
using System;
using System.Linq;
using System.Text;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
    /// <summary>
    /// Represents exception occued in <see cref="VcertInterop"/> method calls
    /// </summary>
    public class VcertException : ApplicationException
    {
        #region Private fields
        /// <summary>
        /// Backs the Message override. The base ApplicationException is built without a message, so
        /// this field is what callers see, including through ToString.
        /// </summary>
        private string _errorText;
        /// <summary>
        /// Backs Error. It stays 0 when the string-only constructor is used, and 0 matches no
        /// VCertErrorCode member.
        /// </summary>
        private uint _errorCode;
        #endregion

        public override string Message => _errorText;

        /// <summary>
        /// Error is a plain uint rather than the enum, so codes missing from VCertErrorCode still
        /// pass through unchanged. Callers compare by casting, for example (VCertErrorCode)e.Error
        /// == VCertErrorCode.VCERT_E_CERT_EXPIRED.
        /// </summary>
        public uint Error => _errorCode;

        #region Private constructors
        /// <summary>
        /// Used when no native code is at hand. It pairs VCERT_E_GENERIC with a fixed text, so
        /// Error is never 0 on this path.
        /// </summary>
        internal VcertException()
        {
            _errorCode = (uint)VCertErrorCode.VCERT_E_GENERIC;
            _errorText = "Unknown error";
        }
        /// <summary>
        /// The code is stored as given, whether or not VCertErrorCode has a member for it. The text
        /// comes from the interop instance passed in, so that instance must be usable at the moment
        /// of the throw.
        /// </summary>
        internal VcertException(VcertInterop interop, uint err)
        {
            _errorCode = err;
            // Capacity and maximum capacity are both 512, so the builder cannot grow. The same 512
            // is passed to the native call as the buffer size it may write into.
            var errtext = new StringBuilder(512, 512);
            // The result of the text lookup is not read. If nothing is written into the builder,
            // Message ends up as an empty string.
            interop.VCERT_GetErrorText(err, errtext, (IntPtr)errtext.Capacity);
            // Trim removes leading and trailing whitespace, such as a final line break, from the
            // native text before it becomes Message.
            _errorText = errtext.ToString().Trim();
        }
        /// <summary>
        /// Message-only form for errors raised on the managed side. Error reads 0 here because
        /// _errorCode is never assigned.
        /// </summary>
        internal VcertException(string message) { _errorText = message; }
        #endregion
        #region Private members

        /// <summary>
        /// C_VCERT_* error code constants (some from ERR_* ones)
        /// </summary>
        public enum VCertErrorCode : uint
        {
            #region Predefined error codes
            /// <summary>
            /// These six codes are listed ahead of the VCERT_E_GENERIC run and do not share its
            /// numbering. Values across the enum have gaps (for example 0xE070000A is followed by
            /// 0xE070000C), so a new member must take its exact code rather than one derived by
            /// counting.
            /// </summary>
            VCERT_E_SESSION_BLOCKED = 0xA02000AA,
            VCERT_E_INVALID_CREDENTIALS = 0xE02000A8,
            VCERT_E_ACCESS_DENIED = 0xE02000A9,
            VCERT_E_CLIENT_INFO = 0xE02000AB,
            VCERT_E_UNSECURE_CREDENTIALS = 0xE02000AC,
            VCERT_E_RESIGN_PROHIBIT = 0xE02000AD,

            /// <summary>
            /// Some error occured in vcert
            /// </summary>
            VCERT_E_GENERIC = 0xE0700001,

            /// <summary>
            /// Code ranges map to no enum logic. Callers match exact values only, so renumbering a
            /// member changes which native errors it matches.
            /// </summary>
            VCERT_E_INVALID_PARAMETER = 0xE0700002,
            VCERT_E_INVALID_CONTEXT = 0xE0700003,
            VCERT_E_OPERATION_NOT_SUPPORTED = 0xE0700004,
            VCERT_E_INVALID_FLAG = 0xE0700005,
            VCERT_E_NO_MEMORY = 0xE0700006,
            VCERT_E_HASH = 0xE0700007,
            VCERT_E_CERT_USAGE = 0xE0700008,
            VCERT_E_CERT_FIND_PRIVATE_KEY = 0xE0700009,
            VCERT_E_PKCS7_SET_TYPE = 0xE070000A,
            VCERT_E_PKCS7_ADD_SIGNATURE = 0xE070000C,
            VCERT_E_PKCS7_ADD_CERTIFICATE = 0xE070000D,
            VCERT_E_PKCS7_CONTENT_NEW = 0xE070000E,
            VCERT_E_PKCS7_I2D = 0xE0700010,
            VCERT_E_PKEY_NOT_GOST = 0xE0700011,
            VCERT_E_SIGN = 0xE0700012,
            VCERT_E_VERIFY_POLICY = 0xE0700013,
            VCERT_E_VERIFY_EXTKEYUSAGE = 0xE0700014,
            VCERT_E_PKCS7_READ = 0xE0700015,
            VCERT_E_VERIFY = 0xE0700019,
            VCERT_E_VERIFY_FORMAT = 0xE070001A,
            VCERT_E_DELETE_SIGN = 0xE070001B,
            VCERT_E_PKCS7_SET_CIPHER = 0xE070001D,
            VCERT_E_PKCS7_SET_CIPHER_INFO = 0xE070001E,
            VCERT_E_PKCS7_ADD_RECIPIENT = 0xE070001F,
            VCERT_E_PKCS7_ENCRYPT = 0xE0700020,
            VCERT_E_ENCRYPT = 0xE0700021,
            VCERT_E_PKCS7_WRONG_TYPE = 0xE0700022,
            VCERT_E_EVP_GET_CIPHER = 0xE0700023,
            VCERT_E_DECRYPT_NO_RECIPIENTS = 0xE0700024,
            VCERT_E_DECRYPT_NO_SENDER = 0xE0700025,
            VCERT_E_DECRYPT_NO_RECIPIENT = 0xE0700026,
            VCERT_E_PKCS7_DECRYPT = 0xE0700027,
            VCERT_E_DECRYPT = 0xE0700028,
            VCERT_E_RANDOM = 0xE0700029,
            VCERT_E_OPEN_PSE = 0xE070002D,
            VCERT_E_OPEN_LOCALSTORE = 0xE070002E,
            VCERT_E_VERIFY_STORE_USAGE = 0xE070002F,
            VCERT_E_VERIFY_STORE = 0xE0700030,
            VCERT_E_VERIFY_CERT = 0xE0700034,
            /// <summary>
            /// Cert files are null
            /// </summary>
            VCERT_E_CERT_MISSING = 0xE0700035,
            VCERT_E_CERT_EXPIRED = 0xE0700036,
            VCERT_E_CERT_DAMAGED = 0xE0700037,
            /// <summary>
            /// BasicConstraints problem
            /// </summary>
            VCERT_E_CERT_BROKEN_CONSTRAINT = 0xE0700038,
            VCERT_E_CERT_REVOKED = 0xE0700039,
            VCERT_E_CERT_UNTRUSTED = 0xE070003A,
            VCERT_E_CRL_MISSING = 0xE070003B,
            VCERT_E_CRL_EXPIRED = 0xE070003C,
            VCERT_E_CRL_DAMAGED = 0xE070003D,
            VCERT_E_CERT_BROKEN_HIERARCHY = 0xE070003E,
            VCERT_E_CHAIN_ERROR = 0xE070003F,
            VCERT_E_TOO_MUCH_CERT = 0xE0700040,
            VCERT_E_INVALID_USAGE = 0xE0700041,
            VCERT_E_INVALID_SIGNATURE = 0xE0700042,
            VCERT_E_OPENKEY_NOT_FOUND = 0xE0700043,
            VCERT_E_SELFCHECK = 0xE0700044,
            VCERT_E_UPDATECRL = 0xE0700045,
            /// <summary>
            /// Certificates not found
            /// </summary>
            VCERT_E_CERT_NOT_FOUND = 0xE0700046,
            VCERT_E_CERT_NOT_YET_VALID = 0xE0700047,
            VCERT_E_REQ_NOT_FOUND = 0xE0700048,
            VCERT_E_KEY_EXPIRED = 0xE070004C,
            VCERT_E_KEY_NOT_YET_VALID = 0xE070004D,
            VCERT_E_CRL_NOT_YET_VALID = 0xE070004E,
            VCERT_E_INIT_CSP = 0xE070004F,
            VCERT_E_SIGN_INIT = 0xE0700053,
            VCERT_E_CRYPTO_INIT = 0xE0700054,
            VCERT_E_OPEN_PROFILES_KEY = 0xE070005F,
            VCERT_E_FIND_SESSION = 0xE0700081,
            VCERT_E_SIGNLEN = 0xE0700082,
            VCERT_E_DECRYPT_FORMAT = 0xE0700083,
            VCERT_E_ADD_OBJECT = 0xE0700087,
            VCERT_E_OPEN_INFILE = 0xE070008B,
            VCERT_E_OPEN_OUTFILE = 0xE070008C,
            VCERT_E_READ_FILE = 0xE070008D,
            VCERT_E_WRITE_FILE = 0xE070008E,
            VCERT_E_FILE_LENGTH = 0xE070008F,
            VCERT_E_FILE_MAPPING = 0xE0700090,
            VCERT_E_DELETE_OBJECT = 0xE0700091,
            VCERT_E_INSUFFICIENT_SIGNS = 0xE0700092,
            VCERT_E_VERIFY_CRL = 0xE0700093,
            VCERT_E_GET_PUBKEY = 0xE0700094,
            VCERT_E_REQ_NEW = 0xE0700098,
            VCERT_E_REQ_SIGN = 0xE070009A,
            VCERT_E_MAKE_REVREQ = 0xE070009B,
            VCERT_E_SIGN_REVREQ = 0xE070009C,
            VCERT_E_LOAD_PRIVATE_KEY = 0xE070009D,
            VCERT_E_ADD_SIGNER = 0xE070009E,
            VCERT_E_PKCS7_DATA_INIT = 0xE070009F,
            VCERT_E_BIO_WRITE = 0xE07000A0,
            VCERT_E_OPEN_IDP = 0xE07000A1,
            VCERT_E_READ_IDP = 0xE07000A2,
            VCERT_E_SESSIONCORRUPTED = 0xE07000A3,
            VCERT_E_MAC = 0xE07000A4,
            VCERT_E_CRYPT = 0xE07000A5,
            VCERT_E_SPOOFING = 0xE07000A6,
            VCERT_E_CERTDONOTMATCH = 0xE07000A7,
            /// <summary>
            /// Members below this point sit in a separate Warnings region. They are still ordinary
            /// values of the same enum, and nothing in this type treats them differently from the
            /// errors above.
            /// </summary>
            VCERT_E_XMLINIT = 0xE07000A8,
            #endregion

            #region Warnings
            /// <summary>
            /// Config file unavailable
            /// </summary>
            VCERT_E_OPEN_CONFIG = 0xE071002A,
            /// <summary>
            /// Unable to read config file
            /// </summary>
            VCERT_E_READ_CONFIG = 0xE071002B,
            /// <summary>
            /// Unable to get default configuration 
            /// </summary>
            VCERT_E_NO_DEFAULT_CONFIG = 0xE071002C,
            /// <summary>
            /// More than one certificate found
            /// </summary>
            VCERT_E_TOO_MANY_CERTS_FOUND = 0xE0720089,
            /// <summary>
            /// Operation canceled by user
            /// </summary>
            VCERT_E_USER_CANCEL = 0xE072008A,
            #endregion
        };
        #endregion
    }
}
