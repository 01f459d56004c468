using System;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
    /// <summary>
    /// This class presents parameters for signature operation
    /// </summary>
    public class SignParameters
    {
        #region Constructors
        /// <summary>
        /// Initializes a <c>SignParameters</c> instance
        /// </summary>
        public SignParameters()
        {
            Pkcs7 = false;
            Detached = false;
            SendCertificate = false;
            SendChain = false;
        }
        #endregion
        #region Public members
        /// <summary>
        /// Specify whether the resulting signed message must be in PKCS7 format
        /// </summary>
        public bool Pkcs7 { get; set; }
        /// <summary>
        /// Specify whether signer certificate must be appended to signed message
        /// </summary>
        public bool SendCertificate { get; set; }
        /// <summary>
        /// Specify whether full signer certificate chain must be appended to signed message
        /// </summary>
        public bool SendChain { get; set; }
        /// <summary>
        /// Specify whethet signature is detached or no
        /// </summary>
        public bool Detached { get; set; }
        #endregion
        #region Internal members
        internal bool _Fill(ref VcertInterop.sign_param_t param)
        {
            // No signer certificate is passed through these parameters. mycert is always zero
            // here.
            param.mycert = IntPtr.Zero;
            param.flag = 0;
            if (Pkcs7) param.flag |= VcertInterop.FLAG_PKCS7;
            if (Detached) param.flag |= VcertInterop.FLAG_DETACHED;
            if (SendCertificate) param.flag |= VcertInterop.FLAG_SIGN_SENDCERT;
            if (SendChain) param.flag |= VcertInterop.FLAG_SIGN_SENDCHAIN;
            // This always returns true.
            return true;
        }
        internal static void _Free(ref VcertInterop.sign_param_t param)
        {
        }
        #endregion
    }
}
