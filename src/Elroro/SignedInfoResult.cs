using System;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro
{
    /// <summary>
    /// This class repersents signed info result
    /// </summary>
    public class SignedInfoResult
    {
        #region Private fields
        private uint _type_raw;
        private SignedType _Type;
        private uint _signatures_num;
        private SignInfo[] _sign_infos;
        #endregion
        #region Public properties
        /// <summary>
        /// Gets raw signature message type
        /// </summary>
        public uint RawType
        {
            get { return _type_raw; }
        }
        /// <summary>
        /// Gets type of signature message
        /// </summary>
        public SignedType Type
        {
            get { return _Type; }
        }
        /// <summary>
        /// Gets total number of signatures in message
        /// </summary>
        public uint SignaturesTotal
        {
            get { return _signatures_num; }
        }
        /// <summary>
        /// Gets array of <see cref="SignInfo"/> for all signatures in message
        /// </summary>
        public SignInfo[] SigInfos
        {
            get { return _sign_infos; }
        }
        #endregion
        #region Constructors
        internal SignedInfoResult()
        {
        }
        /// <summary>
        /// sir.infos must point to signNum consecutive sign_info_t structures.
        /// </summary>
        internal SignedInfoResult(ref VcertInterop.sign_info_result_t sir)
            : this()
        {
            _type_raw = sir.type;
            // This runs before anything else is read, so an unknown type code throws before the
            // signatures are examined.
            _Type = RawType2SignedType();
            _signatures_num = sir.signNum;
            // When there are no signatures, SigInfos stays null instead of an empty array.
            if (_signatures_num == 0) return;
            _sign_infos = new SignInfo[_signatures_num];
            var pinfos = sir.infos;
            for (var i = 0; i < _signatures_num; i++)
            {
                var si = new VcertInterop.sign_info_t();
                // PtrToStructure with an object target needs sign_info_t to be a class with
                // sequential or explicit layout, because a boxed struct would be rejected.
                Marshal.PtrToStructure(pinfos, si);
                _sign_infos[i] = new SignInfo(ref si);
                // The native element is destroyed right after it is copied. This frees memory it
                // refers to, so the native result cannot be read a second time.
                Marshal.DestroyStructure(pinfos, typeof(VcertInterop.sign_info_t));
                pinfos += Marshal.SizeOf(si);
            }
        }
        #endregion
        #region Internal members
        internal SignedType RawType2SignedType()
        {
            switch (_type_raw)
            {
                case 0: return SignedType.TypeSimple;
                case 1: return SignedType.TypePKCS7Attached;
                case 3: return SignedType.TypePKCS7Detached;
            }
            // Raw values other than 0, 1 and 3 are rejected. The value 2 has no mapping.
            throw new Exception("Unknown type of signed data");
        }
        #endregion
        /// <summary>
        /// Signed types
        /// </summary>
        [Flags]
        public enum SignedType : uint
        {
            /// <summary>
            /// Simple DER Sequence of ASN.1 ecoded signature parameters
            /// </summary>
            TypeSimple = 0,
            /// <summary>
            /// RFC2015 PKCS#7 with attached data
            /// </summary>
            TypePKCS7Attached = 1,
            /// <summary>
            /// RFC2015 PKCS#7 with detached data
            /// </summary>
            TypePKCS7Detached = 3
        };
    }

    /// <summary>
    /// Describes particular signature
    /// </summary>
    public class SignInfo
    {
        #region Private fields
        private DateTime _time;
        private CertificateId _sender;
        #endregion
        #region Public properties
        /// <summary>
        /// Gets datetime of particular signature (if available)
        /// </summary>
        public DateTime Time
        {
            get { return _time; }
        }
        /// <summary>
        /// Gets signer certificate identifier
        /// </summary>
        public CertificateId Sender
        {
            get { return _sender; }
        }
        #endregion
        #region Constructors
        internal SignInfo() { }
        internal SignInfo(ref VcertInterop.sign_info_t si)
            : this()
        {
            // A native time of 0 means the signature has no time. It becomes DateTime.MinValue and
            // not the 1970 epoch.
            _time = (si.time == 0) ?
                        DateTime.MinValue :
                        VcertInterop.Time_T2DateTime(si.time);
            _sender = new CertificateId(si.signer_certid);
        }
        #endregion
    }
}
