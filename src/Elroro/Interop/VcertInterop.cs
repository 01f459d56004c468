/*
 * Mirrors a native certificate and signing toolkit for managed callers: it holds flag and status
 * constants, the layouts of the toolkit's parameter and result records, and abstract entry points
 * that a derived class binds to the native library. A caller first gets a context handle from one
 * of the initialize calls. It then fills a parameter struct with flag bits from the matching
 * region and a certificate pointer, and passes data as mem_blk_t blocks or as file paths. Back
 * come a uint status and result records whose arrays arrive as raw pointers. Two static helpers
 * convert the 32-bit second counts used in those records to and from DateTime.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CYRIBEX.Crypto.Elroro.Interop
{
    /// <summary>
    /// On .NET Framework this attribute drops the full stack walk for unmanaged-code permission on
    /// calls made through members of this type, leaving only the check on the immediate caller.
    /// </summary>
    [SuppressUnmanagedCodeSecurityAttribute()]
    internal abstract class VcertInterop
    {
        #region KEYUSAGE XXX VCERT_H
        /// <summary>
        /// One bit per usage, in the same order as the named bits of the X.509 KeyUsage extension,
        /// so several usages combine with | into one mask; digital signature plus key encipherment
        /// gives 0x0005.
        /// </summary>
        internal const int KEYUSAGE_DIGITAL_SIGNATURE = 0x0001;
        internal const int KEYUSAGE_NON_REPUDIATION = 0x0002;
        internal const int KEYUSAGE_KEY_ENCIPHERMENT = 0x0004;
        internal const int KEYUSAGE_DATA_ENCIPHERMENT = 0x0008;
        internal const int KEYUSAGE_KEY_AGREEMENT = 0x0010;
        internal const int KEYUSAGE_KEY_CERT_SIGN = 0x0020;
        internal const int KEYUSAGE_CRL_SIGN = 0x0040;
        internal const int KEYUSAGE_ENCIPHER_ONLY = 0x0080;
        internal const int KEYUSAGE_DECIPHER_ONLY = 0x0100;

        /// <summary>
        /// FIELD_NO is the empty mask; each following constant is one bit, so a mask selecting
        /// serial, subject and the not-after time is 0x00000001 | 0x00000004 | 0x00000040 = 0x45.
        /// </summary>
        internal const int FIELD_NO = 0x00000000;
        internal const int FIELD_SERIAL = 0x00000001;
        internal const int FIELD_ISSUER = 0x00000002;
        internal const int FIELD_SUBJECT = 0x00000004;
        internal const int FIELD_ISSUERUID = 0x00000008;
        internal const int FIELD_SUBJECTUID = 0x00000010;

        internal const int FIELD_NOTBEFORE = 0x00000020;
        internal const int FIELD_NOTAFTER = 0x00000040;

        internal const int FIELD_KEYUSAGE = 0x00000080;
        internal const int FIELD_ISSUERALTNAME = 0x00000100;
        internal const int FIELD_SUBJECTALTNAME = 0x00000200;
        internal const int FIELD_EXTKEYUSAGE = 0x00000400;
        internal const int FIELD_POLICY = 0x00000800;
        internal const int FIELD_EXTENSIONS = 0x00001000;
        internal const int FIELD_NOTBEFOREPRIVATE = 0x00002000;
        internal const int FIELD_NOTAFTERPRIVATE = 0x00004000;
        internal const int FIELD_KEYID = 0x00008000;
        internal const int FIELD_CERTENCODED = 0x00010000;
        internal const int FIELD_CERTHASH = 0x00020000;
        internal const int FIELD_ALGORITHM = 0x00040000;
        /// <summary>
        /// FIELD_ALL is the OR of every bit from FIELD_SERIAL (0x1) through FIELD_ALGORITHM
        /// (0x40000), nineteen bits giving 0x7ffff; a new bit above 0x40000 would also have to be
        /// added here to be covered.
        /// </summary>
        internal const int FIELD_ALL = 0x0007ffff;
        #endregion

        #region CRL FLAGS XXX VCERT_H
        /// <summary>
        /// These CRL bits reuse the low values of the certificate FIELD_ bits, so 0x1 means issuer
        /// here but serial there; a mask only has meaning next to the kind of record it describes.
        /// </summary>
        internal const int FIELD_CRL_ISSUER = 0x00000001;
        internal const int FIELD_CRL_LASTUPDATE = 0x00000002;
        internal const int FIELD_CRL_NEXTUPDATE = 0x00000004;
        internal const int FIELD_CRL_NUMBER = 0x00000008;
        internal const int FIELD_CRL_REVOKED = 0x00000010;
        internal const int FIELD_CRL_CRLENCODED = 0x00000020;
        internal const int FIELD_CRL_CRLHASH = 0x00000040;
        /// <summary>
        /// OR of the seven CRL bits 0x01 through 0x40, which is 0x7f.
        /// </summary>
        internal const int FIELD_CRL_ALL = 0x0000007f;
        #endregion

        #region Actions XXX VCERT_H
        /// <summary>
        /// FLAG_SIMPLE is zero, meaning no option bits are set.
        /// </summary>
        internal const uint FLAG_SIMPLE = 0x00000000;
        internal const uint FLAG_PKCS7 = 0x00000001;
        internal const uint FLAG_DETACHED = 0x00000002;
        /// <summary>
        /// The sign and verify bits overlap: 0x08 is both FLAG_SIGN_SENDCERT and
        /// FLAG_VERIFY_KEYUSAGE, and 0x10 both FLAG_SIGN_SENDCHAIN and FLAG_VERIFY_POLICY, so a
        /// bit's meaning depends on whether it is placed in a sign or a verify parameter.
        /// </summary>
        internal const uint FLAG_SIGN_SENDCERT = 0x00000008;
        internal const uint FLAG_SIGN_SENDCHAIN = 0x00000010;
        internal const uint FLAG_VERIFY_DELSIGN = 0x00000004;
        internal const uint FLAG_VERIFY_KEYUSAGE = 0x00000008;
        internal const uint FLAG_VERIFY_POLICY = 0x00000010;
        internal const uint FLAG_VERIFY_EXTKEYUSAGE = 0x00000020;
        internal const uint FLAG_VERIFY_EXTENSIONS = 0x00000040;
        internal const uint FLAG_VERIFY_MINSIGNS = 0x00000080;
        internal const uint FLAG_VERIFY_RESULTUI = 0x00000100;
        internal const uint FLAG_VERIFY_NOCRLCHECK = 0x00000200;
        internal const uint FLAG_VERIFY_NOTIMECHECK = 0x00000400;
        internal const uint FLAG_VERIFY_NOCACHECERT = 0x00000800;
        internal const uint FLAG_VERIFY_NOATTACHEDCERT = 0x00001000;
        internal const uint FLAG_VERIFY_USEREVTIME = 0x00002000;
        /// <summary>
        /// As -1 this is all ones in two's complement, so ORing it with any flag above would set
        /// every bit; it stands alone in an int field rather than joining a flag word.
        /// </summary>
        internal const int DELETE_ALL_SIGNS = (-1);
        #endregion

        /// <summary>
        /// The FLAG_ bits above as VerifyParameters._Fill sets them in verify_param_t.flag.
        /// </summary>
        internal enum VerifyParameterFlags : uint
        {
            /// <summary>
            /// The ten members cover all the verify FLAG_ bits except FLAG_VERIFY_EXTENSIONS,
            /// FLAG_VERIFY_RESULTUI and FLAG_VERIFY_NOATTACHEDCERT, which can only be set by
            /// casting the raw constant.
            /// </summary>
            Detached = FLAG_DETACHED,
            DeleteSignature = FLAG_VERIFY_DELSIGN,
            VerifyKeyUsage = FLAG_VERIFY_KEYUSAGE,
            VerifyPolicy = FLAG_VERIFY_POLICY,
            VerifyExtKeyUsage = FLAG_VERIFY_EXTKEYUSAGE,
            VerifyMinSigns = FLAG_VERIFY_MINSIGNS,
            NoCrlCheck = FLAG_VERIFY_NOCRLCHECK,
            NoTimeCheck = FLAG_VERIFY_NOTIMECHECK,
            NoCacheCertificate = FLAG_VERIFY_NOCACHECERT,
            UseRevocationTime = FLAG_VERIFY_USEREVTIME
        }

        /// <summary>
        /// Per-signature statuses in sign_status_t.status. Each has the number of the matching
        /// toolkit error, as SignatureVerifyResult lines them up with PkiErrorCode.
        /// </summary>
        internal const uint VERR_NO_ERROR = 0x00000000u;
        /// <summary>
        /// Each VERR_ code shares its low 16 bits with a VCERT_E_ code and differs in the upper
        /// half, 0xE070 against 0xe000; for example VERR_REVOKED_CERT 0xE0700039 pairs with
        /// VCERT_E_CERT_REVOKED 0xe0000039. Apart from the zero values, the two families never
        /// compare equal, so a test must use the family of the field it reads. VERR_GENERIC_ERROR's
        /// low bits 0x0019 are those of VCERT_E_VERIFY, not of VCERT_E_GENERIC.
        /// </summary>
        internal const uint VERR_GENERIC_ERROR = 0xE0700019u;
        internal const uint VERR_VERIFY_FAILED = 0xE0700034u;
        internal const uint VERR_MISSING_CERTIFICATE = 0xE0700035u;
        internal const uint VERR_EXPIRED_CERT = 0xE0700036u;
        internal const uint VERR_INVALID_CERT = 0xE0700037u;
        internal const uint VERR_REVOKED_CERT = 0xE0700039u;
        internal const uint VERR_UNTRUSTED = 0xE070003Au;
        internal const uint VERR_CRL_MISSING = 0xE070003Bu;
        internal const uint VERR_INVALID_CRL = 0xE070003Du;
        internal const uint VERR_BUILD_CHAIN = 0xE070003Fu;
        internal const uint VERR_TOO_MUCH_CERT = 0xE0700040u;
        internal const uint VERR_INVALID_USAGE = 0xE0700041u;
        internal const uint VERR_INVALID_SIGNATURE = 0xE0700042u;
        internal const uint VERR_PUBLIC_KEY_NOT_FOUND = 0xE0700043u;
        internal const uint VERR_CERT_NOT_FOUND = 0xE0700046u;

        #region Error code XXX VCERT_H
        /// <summary>
        /// Only VCERT_OK is zero. VCERT_NO_MORE_DATA is a non-zero value without the 0xe top nibble
        /// of the error codes, so a plain test for != VCERT_OK also treats it as a failure.
        /// </summary>
        internal const uint VCERT_OK = 0x00000000u;
        internal const uint VCERT_NO_MORE_DATA = 0x00000103u;
        /// <summary>
        /// With the top nibble 0xe set these values exceed int.MaxValue, which is why every status
        /// constant and every entry point's return value is uint.
        /// </summary>
        internal const uint VCERT_E_GENERIC = 0xe0000001;
        internal const uint VCERT_E_CERT_USAGE = 0xe0000008u;
        internal const uint VCERT_E_VERIFY = 0xe0000019u;
        internal const uint VCERT_E_VERIFY_CERT = 0xe0000034u;
        internal const uint VCERT_E_CERT_MISSING = 0xe0000035u;
        internal const uint VCERT_E_CERT_EXPIRED = 0xe0000036u;
        internal const uint VCERT_E_CERT_DAMAGED = 0xe0000037u;
        internal const uint VCERT_E_CERT_REVOKED = 0xe0000039u;
        internal const uint VCERT_E_CERT_UNTRUSTED = 0xe000003au;
        internal const uint VCERT_E_CRL_MISSING = 0xe000003bu;
        internal const uint VCERT_E_CRL_EXPIRED = 0xe000003cu;
        internal const uint VCERT_E_CRL_DAMAGED = 0xe000003du;
        internal const uint VCERT_E_CHAIN_ERROR = 0xe000003fu;
        internal const uint VCERT_E_TOO_MUCH_CERT = 0xe0000040u;
        internal const uint VCERT_E_INVALID_USAGE = 0xe0000041u;
        internal const uint VCERT_E_INVALID_SIGNATURE = 0xe0000042u;
        internal const uint VCERT_E_OPENKEY_NOT_FOUND = 0xe0000043u;
        internal const uint VCERT_E_CERT_NOT_FOUND = 0xe0000046u;
        internal const uint VCERT_E_FIND_SESSION = 0xe0000081u;
        internal const uint VCERT_E_TOO_MANY_CERTS_FOUND = 0xe0020089u;
        internal const uint VCERT_E_INSUFFICIENT_SIGNS = 0xe0000092u;
        internal const uint VCERT_E_INVALID_CREDENTIALS = 0xe02000a8u;
        internal const uint VCERT_E_ACCESS_DENIED = 0xe02000a9u;
        /// <summary>
        /// This code starts with 0xa rather than 0xe, so a test on the 0xe top nibble alone does
        /// not catch it.
        /// </summary>
        internal const uint VCERT_E_SESSION_BLOCKED = 0xa02000aau;
        internal const uint VCERT_E_UNSECURE_CREDENTIALS = 0xe02000acu;
        internal const uint VCERT_E_RESIGN_PROHIBIT = 0xe02000adu;
        internal const uint VCERT_E_DECRYPT_FORMAT = 0xe0000083u;
        #endregion
        #region VerifyPolicyFlags XXX VCERT_H
        /// <summary>
        /// A separate flag space from the verify FLAG_ bits: its no-time-check bit is 0x04, whereas
        /// FLAG_VERIFY_NOTIMECHECK is 0x400 and 0x04 there is FLAG_VERIFY_DELSIGN.
        /// </summary>
        internal const uint FLAG_POLICY_NOTIMECHECK = 0x00000004;

        internal enum VerifyPolicyParameterFlags : uint
        {
            NoTimeCheck = FLAG_POLICY_NOTIMECHECK
        }
        #endregion 

        #region encrypt_type_t XXX VCERT_H
        /// <summary>
        /// Values of encrypted_info_result_t.type. They are uint constants, not enum members,
        /// because EncryptedInfoResult.Create switches on the uint field.
        /// </summary>
        internal static class encrypt_type_t
        {
            internal const uint EncryptPkcs7 = 0;
            internal const uint EncryptPkcs7_Envelope = 1;
        }
        #endregion

        #region EncryptFlags XXX VCERT_H
        /// <summary>
        /// These three have the same values as FLAG_FIND_REMOTE, FLAG_FIND_SELECTUI and
        /// FLAG_FIND_NOCACHE (0x04, 0x08, 0x40).
        /// </summary>
        internal const uint FLAG_ENCRYPT_REMOTE = 0x00000004;
        internal const uint FLAG_ENCRYPT_SELECTUI = 0x00000008;
        internal const uint FLAG_ENCRYPT_NOCACHE = 0x00000040;
        #endregion 

        #region DecryptFlags XXX VCERT_H
        /// <summary>
        /// The decrypt no-cache bit is 0x02, not the 0x40 used for encrypt and find, so the
        /// constants cannot be swapped between those parameter kinds.
        /// </summary>
        internal const uint FLAG_DECRYPT_NOCACHE = 0x00000002;
        #endregion

        #region ImportFlags XXX VCERT_H
        /// <summary>
        /// Declared int to match the int flag field of import_param_t; the bits combine, so
        /// certificate plus update is 0x02 | 0x10 = 0x12.
        /// </summary>
        internal const int FLAG_IMPORT_UI = 0x00000001; // Import with UI
        internal const int FLAG_IMPORT_CERTIFICATE = 0x00000002; // Import certificate
        internal const int FLAG_IMPORT_CRL = 0x00000004; // Import certificate revoked list
        internal const int FLAG_IMPORT_MY_CERTIFICATE = 0x00000008; // Import my certificate
        internal const int FLAG_IMPORT_UPDATE = 0x00000010; // Update entry if it exist
        internal const int FLAG_IMPORT_PKCS7 = 0x00000020; // Import PKCS7
        #endregion
        #region ExportFlags XXX VCERT_H
        /// <summary>
        /// Declared int to match export_param_t.flag. FLAG_EXPORT_UI has the same value as
        /// FLAG_IMPORT_UI, but it lives in a different flag word.
        /// </summary>
        internal const int FLAG_EXPORT_UI = 0x00000001; // Export with UI
        internal const int FLAG_EXPORT_ASN1 = 0x00000002; // Export as ASN1 request
        internal const int FLAG_EXPORT_NEWREQUEST = 0x00000004; // Export as ASN1 request to register new certificate
        internal const int FLAG_EXPORT_REVREQUEST = 0x00000008; // Export as ASN1 request to revoke new certificate
        internal const int FLAG_EXPORT_BACKUPKEY = 0x00000010; // Export to backup key
        internal const int FLAG_EXPORT_ETOKEN_GOST = 0x00000020; // Export to eToken GOST R 34.10-2001 key
        internal const int FLAG_EXPORT_RUTOKEN_GOST = 0x00000040; // Export to Rutoken GOST R 34.10-2001 key
        internal const int FLAG_EXPORT_GOST_R_34_10_2001 = 0x00000080; // Export to GOST R 34.10-2001 key
        internal const int FLAG_EXPORT_GOST_R_34_10_2012 = 0x00000100; // Export to GOST R 34.10-2012 key
        #endregion

        #region FindFlags XXX VCERT_H
        internal const uint FLAG_FIND_MY = 0x00000001;
        internal const uint FLAG_FIND_REMOTE = 0x00000004; // search CA certs on remote server 
        internal const uint FLAG_FIND_SELECTUI = 0x00000008; // show window to select CA certs
        internal const uint FLAG_FIND_NOTIMECHECK = 0x00000010; // ignore validity period checking
        internal const uint FLAG_FIND_NOVERIFY = 0x00000020; // perform None validity check
        internal const uint FLAG_FIND_NOCACHE = 0x00000040; // ignore cache
        internal const string CryptMy = "My";
        #endregion

        #region InitFlags XXX VCERT_H
        /// <summary>
        /// Init bits combine with | into the uint flag argument of VCERT_Initialize.
        /// </summary>
        internal const uint FLAG_INIT_NOCRLUPDATE = 0x00000001;
        internal const uint FLAG_INIT_CHECKEXPIRED = 0x00000002;
        internal const uint FLAG_INIT_NOLDAP = 0x00000004;
        internal const uint FLAG_INIT_NOKEYUNLOAD = 0x00000008;
        internal const uint FLAG_INIT_CHECKEXPIRED_REQ = 0x00000010;
        internal const uint FLAG_INIT_NOSAVECACHE = 0x00000020;
        internal const uint FLAG_INIT_REGISTRY = 0x00000040;
        internal const uint FLAG_INIT_FORCE_CACHE_CERTS = 0x00000080;
        internal const uint FLAG_INIT_ALLOW_RA_IN_CHAIN = 0x00000100;
        /// <summary>
        /// The top bit of the 32-bit word. It fits because the constant is uint; as an int literal,
        /// 0x80000000 would need an unchecked cast.
        /// </summary>
        internal const uint FLAG_INIT_VERIFYCONTEXT = 0x80000000;
        #endregion 
 

        #region XXX VCERT_TSP_H
        internal const uint FLAG_TSP_RESPONSE_ADD_TSA_NAME = 0x00000002;
        #endregion
        #region XXX VCERT_INFO_H
        /// <summary>
        /// Three separate bits, so a type word is tested with &amp;; signed plus detached is 0x0A.
        /// </summary>
        internal const uint FLAG_PKCS7_INFO_TYPE_SIGNED = 0x00000002;
        internal const uint FLAG_PKCS7_INFO_TYPE_ENVELOPED = 0x00000004;
        internal const uint FLAG_PKCS7_INFO_TYPE_DETACHED = 0x00000008;
        #endregion

        #region XXX VCERT_CTRL_H
        /// <summary>
        /// These command numbers are consecutive values rather than bits, so only one is passed in
        /// the int cmd of a single VCERT_Ctrl call.
        /// </summary>
        internal const int VCERT_CMD_PING = 1;
        internal const int VCERT_CMD_UPDATECRLS = 2;
        internal const int VCERT_CMD_SETAUTHDATA = 3;
        internal const int VCERT_CMD_UPDATECRLSCRIT = 4;
        #endregion

        #region IDs
        /// <summary>
        /// Selects the provider for VCERT_InitializeEx, which also receives a local_param_t; the
        /// two values are 0 and 1.
        /// </summary>
        internal enum crypt_prov_t
        {
            CRYPT_CRSRV = 0x00,
            CRYPT_LOCAL = 0x01
        }

        /// <summary>
        /// Although marked Flags, the values 0 to 3 are four separate choices rather than
        /// independent bits: ByKeyId | ByCertHash equals ByAlias, so values should be compared
        /// whole, not combined.
        /// </summary>
        [Flags]
        internal enum idchoice_t : uint
        {
            ByIssuerAndSerial = 0x00,
            ByKeyId = 0x01,
            ByCertHash = 0x02,
            ByAlias = 0x03
        }
        #endregion

        #region FUNCTIONS
        /// <summary>
        /// Consecutive numbers, not bit flags; CRSRV_FUNC_NO is zero, and ORing two of these gives
        /// another member's value (ENCRYPT | DECRYPT = SIGN).
        /// </summary>
        internal const int CRSRV_FUNC_NO = 0x00;
        internal const int CRSRV_FUNC_ENCRYPT = 0x01;
        internal const int CRSRV_FUNC_DECRYPT = 0x02;
        internal const int CRSRV_FUNC_SIGN = 0x03;
        internal const int CRSRV_FUNC_ADDCERT = 0x04;
        internal const int CRSRV_FUNC_ADDCRL = 0x05;
        internal const int CRSRV_FUNC_RESIGN = 0x06;
        #endregion

        #region XXX VCERT_H
        /// <summary>
        /// This call, VCERT_InitializeEx and VCERT_InitMinimal return a context handle through an
        /// out IntPtr. Most other entry points take that handle as their first argument, and
        /// VCERT_Uninitialize receives it at the end. String parameters marked LPStr go to native
        /// code as ANSI char pointers.
        /// </summary>
        internal abstract uint VCERT_Initialize([MarshalAs(UnmanagedType.LPStr)] string profile, uint flag, out IntPtr contextHandle);
        internal abstract uint VCERT_SetAuthData(IntPtr contextHandle, ref mem_blk_t auth);
        internal abstract uint VCERT_InitializeEx(crypt_prov_t prov, ref local_param_t param, out IntPtr contextHandle);
        internal abstract uint VCERT_Uninitialize(IntPtr contextHandle);
        /// <summary>
        /// Returns the new handle itself rather than a uint status, unlike the initialize calls.
        /// </summary>
        internal abstract IntPtr VCERT_DuplicateContext(IntPtr contextHandle);

        internal abstract uint VCERT_HashMem(IntPtr contextHandle, ref mem_blk_t data, ref mem_blk_t hash);
        internal abstract uint VCERT_HashFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string data, ref mem_blk_t hash);
        /// <summary>
        /// Most operations come as a Mem form working on mem_blk_t blocks and a File form taking
        /// ANSI path strings, with the same parameter struct in both.
        /// </summary>
        internal abstract uint VCERT_SignMem(IntPtr contextHandle, ref sign_param_t signParam, ref mem_blk_t data, ref mem_blk_t signIn, ref mem_blk_t signOut);
        internal abstract uint VCERT_SignFile(IntPtr contextHandle, ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string signIn, [MarshalAs(UnmanagedType.LPStr)] string signOut);
        /// <summary>
        /// verify_result_t is passed by ref, not out, so the caller hands in an initialised struct
        /// that the native side fills with a count and a pointer.
        /// </summary>
        internal abstract uint VCERT_VerifyMem(IntPtr contextHandle, ref verify_param_t verifyParam, ref mem_blk_t data, ref mem_blk_t inSign, ref mem_blk_t output, ref verify_result_t verifyResult);
        internal abstract uint VCERT_VerifyFile(IntPtr contextHandle, ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string signIn, [MarshalAs(UnmanagedType.LPStr)] string signOut, ref verify_result_t verifyResult);
        internal abstract uint VCERT_SignedInfoMem(IntPtr contextHandle, ref mem_blk_t sign, out sign_info_result_t signInfo);
        internal abstract uint VCERT_SignedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string FileIn, out sign_info_result_t signInfo);
        internal abstract uint VCERT_EncryptedInfoMem(IntPtr contextHandle, ref mem_blk_t encrypted, out encrypted_info_result_t encryptedInfo);
        internal abstract uint VCERT_EncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string FileIn, out encrypted_info_result_t encryptedInfo);

        /// <summary>
        /// The caller allocates both arrays; [In, Out] makes the marshaler copy the elements in
        /// before the call and back out afterwards.
        /// </summary>
        internal abstract uint VCERT_ContainerEncryptedInfoMem(IntPtr contextHandle, ref mem_blk_t encrypted, [In, Out] encrypted_info_result_t[] encryptedInfos, [In, Out] int[] status_values);
        internal abstract uint VCERT_ContainerEncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string encrypted, [In, Out] encrypted_info_result_t[] encryptedInfos, [In, Out] int[] status_values);


        internal abstract uint VCERT_VerifyAndSignMem(IntPtr contextHandle, ref verify_param_t verifyParam, ref sign_param_t signParam, ref mem_blk_t data, ref mem_blk_t inSign, ref mem_blk_t outSign, ref verify_result_t verifyResult);
        internal abstract uint VCERT_VerifyAndSignFile(IntPtr contextHandle, ref verify_param_t verifyParam, ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string inSign, [MarshalAs(UnmanagedType.LPStr)] string outSign, ref verify_result_t verifyResult);

        internal abstract uint VCERT_EncryptMem(IntPtr contextHandle, ref encrypt_param_t encryptParam, ref mem_blk_t data, ref mem_blk_t output);
        internal abstract uint VCERT_EncryptFile(IntPtr contextHandle, ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)] string FileIn, [MarshalAs(UnmanagedType.LPStr)] string FileOut);
        /// <summary>
        /// status_values is a raw pointer here rather than a marshaled array, so the caller
        /// provides unmanaged memory and reads the results back with Marshal.
        /// </summary>
        internal abstract uint VCERT_ContainerEncryptMem(IntPtr contextHandles, ref encrypt_param_t encryptParam, ref mem_blk_t data, ref mem_blk_t output, IntPtr /*[In, Out] encrypted_info_result_t[]*/ status_values);
        /// <summary>
        /// decryptResult is a raw pointer, so the caller supplies memory laid out as
        /// decrypt_result_t and reads it back itself; VCERT_FreeDecryptResult also takes a pointer.
        /// </summary>
        internal abstract uint VCERT_DecryptMem(IntPtr contextHandle, ref decrypt_param_t decryptParam, ref mem_blk_t input, ref mem_blk_t output, IntPtr /*out decrypt_result_t*/ decryptResult);
        internal abstract uint VCERT_DecryptFile(IntPtr contextHandle, ref decrypt_param_t decryptParam, [MarshalAs(UnmanagedType.LPStr)] string FileIn, [MarshalAs(UnmanagedType.LPStr)] string FileOut, IntPtr /*out decrypt_result_t*/ decryptResult);
        
        internal abstract uint VCERT_ContainerDecryptMem(IntPtr contextHandles, ref decrypt_param_t decryptParam, ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult, IntPtr /*[In, Out] encrypted_info_result_t[]*/ status_values);

        internal abstract uint VCERT_SignAndEncryptMem(IntPtr contextHandle, ref sign_param_t signParam, ref encrypt_param_t encryptParam, ref mem_blk_t input, ref mem_blk_t output);
        internal abstract uint VCERT_SignAndEncryptFile(IntPtr contextHandle, ref sign_param_t signParam, ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)] string input, [MarshalAs(UnmanagedType.LPStr)] string output);
        internal abstract uint VCERT_DecryptAndVerifyMem(IntPtr contextHandle, ref decrypt_param_t decryptParam, ref verify_param_t verifyParam, ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult, ref verify_result_t verifyResult);
        internal abstract uint VCERT_DecryptAndVerifyFile(IntPtr contextHandle, ref decrypt_param_t decryptParam, ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)] string input, [MarshalAs(UnmanagedType.LPStr)] string output, IntPtr decryptResult, ref verify_result_t verifyResult);

        /// <summary>
        /// find_result_t comes back with a count and a pointer; VCERT_FreeFindResult takes the same
        /// struct by ref.
        /// </summary>
        internal abstract uint VCERT_FindCert(IntPtr contextHandle, ref find_param_t findParam, out find_result_t findResult);
        internal abstract uint VCERT_GenRandom(IntPtr contextHandle, int len, ref mem_blk_t random);
        internal abstract uint VCERT_AttachSignMem(IntPtr contextHandle, ref mem_blk_t data, ref mem_blk_t sign, ref mem_blk_t output);
        internal abstract uint VCERT_AttachSignFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string sign, [MarshalAs(UnmanagedType.LPStr)] string output);
        internal abstract uint VCERT_DetachSignMem(IntPtr contextHandle, ref mem_blk_t input, ref mem_blk_t data, ref mem_blk_t sign);
        internal abstract uint VCERT_DetachSignFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string input, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string sign);
        /// <summary>
        /// Takes no context and returns an int, not a status code.
        /// </summary>
        internal abstract int VCERT_Match([MarshalAs(UnmanagedType.LPStr)] string template_string, [MarshalAs(UnmanagedType.LPStr)] string string2compare);
        /// <summary>
        /// mycert here and in the parameter structs is a raw pointer, so a certificate record must
        /// already sit in unmanaged memory when it is passed.
        /// </summary>
        internal abstract uint VCERT_SignHashMem(IntPtr contextHandle, IntPtr mycert, ref mem_blk_t hash, ref mem_blk_t sign);
        internal abstract uint VCERT_VerifyHashMem(IntPtr contextHandle, IntPtr mycert, ref mem_blk_t sender, ref mem_blk_t hash, ref mem_blk_t sign);
        internal abstract uint VCERT_VerifyCert(IntPtr contextHandle, ref verify_param_t param, ref mem_blk_t enccert, out certificate_t cert);
        internal abstract uint VCERT_VerifyCertificatePolicy(IntPtr contextHandle, ref verify_policy_param_t param, ref mem_blk_t cert);
        internal abstract uint VCERT_VerifyCrlPolicy(IntPtr contextHandle, ref verify_policy_param_t param, ref mem_blk_t crl);
        /// <summary>
        /// Buffer pointers and sizes travel as IntPtr, so they stay pointer-sized in both 32-bit
        /// and 64-bit processes; the result is also an IntPtr rather than a status.
        /// </summary>
        internal abstract IntPtr VCERT_EncodeMem(IntPtr outbuf, IntPtr inbuf, IntPtr inbufsiz);
        internal abstract IntPtr VCERT_DecodeMem(IntPtr outbuf, IntPtr inbuf, IntPtr inbufsiz);
        internal abstract uint VCERT_ShowCertificate(IntPtr contextHandle, ref mem_blk_t cert);
        internal abstract uint VCERT_UpdateCRLs(IntPtr contextHandle);
        /// <summary>
        /// The copy comes back as certificate_tt, whose strings are raw pointers rather than
        /// marshaled strings.
        /// </summary>
        internal abstract uint VCERT_CopyCert(IntPtr contextHandle, ref certificate_t in_cert, out certificate_tt out_cert);
        /// <summary>
        /// Unlike VCERT_ParseCrl, the parsed certificate goes to a caller-supplied pointer instead
        /// of an out struct.
        /// </summary>
        internal abstract uint VCERT_ParseCert(IntPtr contextHandle, ref mem_blk_t encCert, uint info, IntPtr cert);
        internal abstract uint VCERT_ParseCrl(IntPtr contextHandle, ref mem_blk_t encCrl, uint info, out crl_t crl);
        internal abstract uint VCERT_ParseAltnameEx(IntPtr contextHandle, ref mem_blk_t encAltname, out altname_ex_t altname);
        internal abstract uint VCERT_ParseBasicConstraintsEx(IntPtr contextHandle, ref mem_blk_t encBc,  out basic_constraints_ex_t bc);
        internal abstract uint VCERT_ImportMem(IntPtr contextHandle, ref import_param_t param, ref mem_blk_t obj);
        internal abstract uint VCERT_ImportFile(IntPtr contextHandle, ref import_param_t param, [MarshalAs(UnmanagedType.LPStr)] string obj);
        internal abstract uint VCERT_ExportMem(IntPtr contextHandle, ref export_param_t param, ref mem_blk_t output);
        internal abstract uint VCERT_ExportFile(IntPtr contextHandle, ref export_param_t param, [MarshalAs(UnmanagedType.LPStr)] string output);

        internal abstract void VCERT_FreeMem(IntPtr contextHandle, IntPtr ptr);

        /// <summary>
        /// With a StringBuilder, the marshaler passes a buffer sized by the builder's capacity and
        /// copies the text back, so that capacity bounds the message; len is pointer-sized.
        /// </summary>
        internal abstract IntPtr VCERT_GetErrorText(uint err, [MarshalAs(UnmanagedType.LPStr)] StringBuilder str, IntPtr len);
        internal abstract uint VCERT_GetErrorLineEx(IntPtr contextHandle, ref mem_blk_t error, ref mem_blk_t file, ref uint line, ref mem_blk_t data);

        /// <summary>
        /// VCERT_FreeCert and VCERT_FreeDecryptResult take raw pointers, while the other Free calls
        /// take the result struct by ref.
        /// </summary>
        internal abstract void VCERT_FreeCert(IntPtr contextHandle, IntPtr cert);
        internal abstract void VCERT_FreeCrl(IntPtr contextHandle, ref crl_t cert);
        internal abstract void VCERT_FreeAltnameEx(IntPtr contextHandle, ref altname_ex_t altname);
        internal abstract void VCERT_FreeVerifyResult(IntPtr contextHandle, ref verify_result_t result);
        internal abstract void VCERT_FreeSignedInfoResult(IntPtr contextHandle, ref sign_info_result_t result);
        internal abstract void VCERT_FreeEncryptedInfoResult(IntPtr contextHandle, ref encrypted_info_result_t result);
        internal abstract void VCERT_FreeDecryptResult(IntPtr contextHandle, IntPtr result);
        internal abstract void VCERT_FreeFindResult(IntPtr contextHandle, ref find_result_t result);
        internal abstract uint VCERT_Ctrl(IntPtr contextHandle, int cmd, ref mem_blk_t data);

        internal abstract uint VCERT_Authorize(IntPtr contextHandle, IntPtr mycert, int func, ref mem_blk_t data);

        internal abstract uint VCERT_TspSignResponse(IntPtr contextHandle, ref tsp_response_param_t responsePara, ref mem_blk_t request, ref mem_blk_t response);
        internal abstract uint VCERT_OcspSignResponse(IntPtr contextHandle, ref ocsp_response_param_t responsePara, ref mem_blk_t request, ref mem_blk_t response);

        /// <summary>
        /// Streaming calls run Init, any number of Update calls, then Final, each with the same
        /// parameter struct. Update and Final take the handle by ref, so the native side may change
        /// it, and the value left after each call is the one to pass next.
        /// </summary>
        internal abstract uint VCERT_StrSignInitMem(IntPtr contextHandle, ref sign_param_t signParam, ref mem_blk_t signIn, out IntPtr hStr);
        internal abstract uint VCERT_StrSignUpdateMem(IntPtr contextHandle, ref sign_param_t signParam, ref IntPtr hStr, ref mem_blk_t data);
        internal abstract uint VCERT_StrSignFinalMem(IntPtr contextHandle, ref sign_param_t signParam, ref IntPtr hStr, ref mem_blk_t sign_out);
        internal abstract uint VCERT_StrSignFile(IntPtr contextHandle, ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string signIn, [MarshalAs(UnmanagedType.LPStr)] string signOut);

        internal abstract uint VCERT_StrVerifyInitMem(IntPtr contextHandle, ref verify_param_t verifyParam, ref mem_blk_t signIn, out IntPtr hStr);
        internal abstract uint VCERT_StrVerifyUpdateMem(IntPtr contextHandle, ref verify_param_t verifyParam, ref IntPtr hStr, ref mem_blk_t data);
        internal abstract uint VCERT_StrVerifyFinalMem(IntPtr contextHandle, ref verify_param_t verifyParam, ref IntPtr hStr, ref mem_blk_t sign_out, ref verify_result_t verifyResult);
        internal abstract uint VCERT_StrVerifyFile(IntPtr contextHandle, ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)] string data, [MarshalAs(UnmanagedType.LPStr)] string signIn, [MarshalAs(UnmanagedType.LPStr)] string signOut, ref verify_result_t verifyResult);

        internal abstract uint VCERT_StrEncryptInitMem(IntPtr contextHandle, ref encrypt_param_t encryptParam, out IntPtr hStr);
        internal abstract uint VCERT_StrEncryptUpdateMem(IntPtr contextHandle, ref encrypt_param_t encryptParam, ref IntPtr hStr, ref mem_blk_t data_in, ref mem_blk_t data_out);
        internal abstract uint VCERT_StrEncryptFinalMem(IntPtr contextHandle, ref encrypt_param_t encryptParam, ref IntPtr hStr, ref mem_blk_t data_out);
        internal abstract uint VCERT_StrEncryptFile(IntPtr contextHandle, ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)] string FileIn, [MarshalAs(UnmanagedType.LPStr)] string FileOut);

        /// <summary>
        /// Decrypt streaming also threads a ref uint bytes_left through Init and Update alongside
        /// the input and output blocks.
        /// </summary>
        internal abstract uint VCERT_StrDecryptInitMem(IntPtr contextHandle, ref decrypt_param_t decryptParam, ref mem_blk_t data_in, ref uint bytes_left, out IntPtr hStr);
        internal abstract uint VCERT_StrDecryptUpdateMem(IntPtr contextHandle, ref decrypt_param_t decryptParam, ref IntPtr hStr, ref mem_blk_t data_in, ref uint bytes_left, ref mem_blk_t data_out);
        internal abstract uint VCERT_StrDecryptFinalMem(IntPtr contextHandle, ref decrypt_param_t decryptParam, ref IntPtr hStr, IntPtr /*out decrypt_result_t*/ decryptResult);
        internal abstract uint VCERT_StrDecryptFile(IntPtr contextHandle, ref decrypt_param_t decryptParam, [MarshalAs(UnmanagedType.LPStr)] string FileIn, [MarshalAs(UnmanagedType.LPStr)] string FileOut, IntPtr /*out decrypt_result_t*/ decryptResult);

        internal abstract uint VCERT_StrEncryptedInfoMem(IntPtr contextHandle, ref mem_blk_t encrypted, out encrypted_info_result_t encryptedInfo);
        internal abstract uint VCERT_StrEncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string FileIn, out encrypted_info_result_t encryptedInfo);

        /// <summary>
        /// info is a caller-supplied pointer, and VCERT_FreePkcs7Info takes the same pointer.
        /// </summary>
        internal abstract uint VCERT_GetPkcs7InfoMem(IntPtr contextHandle, ref mem_blk_t pkcs7, IntPtr /*out PKCS7Info*/ info);
        internal abstract uint VCERT_GetPkcs7InfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string pkcs7, IntPtr /*out PKCS7Info*/ info);
        internal abstract void VCERT_FreePkcs7Info(IntPtr contextHandle, IntPtr /*PKCS7Info*/ info);

        /// <summary>
        /// Creates a context without a profile or flags; VCERT_AddCertificate and VCERT_AddCRL take
        /// such a handle.
        /// </summary>
        internal abstract uint VCERT_InitMinimal(out IntPtr contextHandle);
        internal abstract uint VCERT_AddCertificate(IntPtr handle, ref add_param_t pAddPara, ref mem_blk_t cert);
        internal abstract uint VCERT_AddCRL(IntPtr handle, ref add_param_t pAddPara, ref mem_blk_t cert);

        /// <summary>
        /// The buffer length here is a uint, not the IntPtr used by VCERT_GetErrorText.
        /// </summary>
        internal abstract uint VCERT_QueryRegistryProfile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder str, uint len, uint index);
        internal abstract uint VCERT_CreateRegistryProfile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] string profile, [MarshalAs(UnmanagedType.LPStr)] string storepath, int flags);

        /// <summary>
        /// Certificates and CRLs are passed as mem_blk_t arrays, each with its own element count.
        /// </summary>
        internal abstract uint VCERT_CreateCertificateStore(IntPtr contextHandle, mem_blk_t[] certs, uint ncerts, mem_blk_t[] crls, uint ncrl, ref string psestore, ref string localstore, int flags);
        internal abstract uint VCERT_CreateXmlRequest(IntPtr contextHandle, int flags, ref certificate_t reqtmpl, out mem_blk_t xmlreq);


        #endregion

        #region General returned types
        /// <summary>
        /// A length plus pointer block with len in bytes as a 32-bit int. Struct layout is
        /// sequential by default, so on a 64-bit process four padding bytes follow len and the
        /// struct is 16 bytes, while on 32-bit it is 8. The int length caps a block at int.MaxValue
        /// bytes.
        /// </summary>
        internal struct mem_blk_t
        {
            internal int   len;
            internal IntPtr data;
        }

        /// <summary>
        /// Converts a count of seconds since the Unix epoch into FILETIME ticks: seconds times
        /// 10,000,000 (100-ns ticks per second) plus the tick offset between the FILETIME and Unix
        /// epochs. For example, 86400 gives 864,000,000,000 ticks past that offset, one day after
        /// the Unix epoch, in UTC.
        /// </summary>
        internal static DateTime Time_T2DateTime(uint time_t)
        {
            return DateTime.FromFileTimeUtc(10000000L * time_t + 116444736000000000L);
        }
        /// <summary>
        /// Reverses that conversion: it subtracts the epoch offset from the UTC FILETIME ticks and
        /// divides by 10,000,000, which drops fractions, so 1.9 seconds past the epoch becomes 1.
        /// ToFileTimeUtc converts a Local-kind value to UTC first.
        /// </summary>
        internal static uint DateTime2Time_T(DateTime dt)
        {
            return (UInt32)((UInt64)(dt.ToFileTimeUtc() - 116444736000000000) / 10000000);
        }

        #endregion

        #region XXX VCERT_EXTS_H : extension_t, policy_t, policy_tt, 

        #region  extension_t
        /// <summary>
        /// A single extension: OID string, type, critical indicator, and a byte length with a data
        /// pointer kept as separate fields rather than a mem_blk_t.
        /// </summary>
        internal struct extension_t
        {
            [MarshalAs(UnmanagedType.LPStr)] internal string oid;
            internal int type;
            internal int critical;
            internal int len;
            internal IntPtr data;
        }
        #endregion

        #region  policy_t
        /// <summary>
        /// The policy record with marshaled ANSI strings; policy_tt below has the same layout with
        /// raw pointers.
        /// </summary>
        internal struct policy_t
        {
            [MarshalAs(UnmanagedType.LPStr)] internal string oid;
            [MarshalAs(UnmanagedType.LPStr)] internal string orgName;
            internal int not_num;
            [MarshalAs(UnmanagedType.LPStr)] internal string text;
        }
        #endregion
        #region  policy_tt
        /// <summary>
        /// Each IntPtr takes the place of one string pointer in policy_t, so the two structs have
        /// the same size and field offsets.
        /// </summary>
        internal struct policy_tt
        {
            internal IntPtr oid;
            internal IntPtr orgName;
            internal int not_num;
            internal IntPtr text;
        }
        #endregion

        #region  extkeyusage_t
        /// <summary>
        /// One OID pointer per element, so an array reached through an extKeyUsage pointer has a
        /// pointer-sized stride.
        /// </summary>
        internal struct extkeyusage_t
        {
            [MarshalAs(UnmanagedType.LPStr)] internal string oid;
        }
        #endregion

        #region  othername_t
        internal struct othername_t
        {
            [MarshalAs(UnmanagedType.LPStr)] internal string oid;
            [MarshalAs(UnmanagedType.LPStr)] internal string name;
        }
        #endregion

        #region  altname_t
        /// <summary>
        /// Fifteen ANSI string fields; altname_tt holds the same fifteen as raw pointers, so both
        /// structs have the same offsets.
        /// </summary>
        internal struct altname_t
        {
            [MarshalAs(UnmanagedType.LPStr)] internal string emailAddress;
            [MarshalAs(UnmanagedType.LPStr)] internal string DNS;
            [MarshalAs(UnmanagedType.LPStr)] internal string URI;
            [MarshalAs(UnmanagedType.LPStr)] internal string IP;
            [MarshalAs(UnmanagedType.LPStr)] internal string organizationName;
            [MarshalAs(UnmanagedType.LPStr)] internal string registredAddress;
            [MarshalAs(UnmanagedType.LPStr)] internal string surname;
            [MarshalAs(UnmanagedType.LPStr)] internal string businessCategory;
            [MarshalAs(UnmanagedType.LPStr)] internal string telephoneNumber;
            [MarshalAs(UnmanagedType.LPStr)] internal string description;
            [MarshalAs(UnmanagedType.LPStr)] internal string accountNumber;
            [MarshalAs(UnmanagedType.LPStr)] internal string bankId;
            [MarshalAs(UnmanagedType.LPStr)] internal string physicalDelivery;
            [MarshalAs(UnmanagedType.LPStr)] internal string exchangeAddress;
            [MarshalAs(UnmanagedType.LPStr)] internal string notesAddress;
        }
        #endregion
        #region  altname_tt
        internal struct altname_tt
        {
            internal IntPtr emailAddress;
            internal IntPtr DNS;
            internal IntPtr URI;
            internal IntPtr IP;
            internal IntPtr organizationName;
            internal IntPtr registredAddress;
            internal IntPtr surname;
            internal IntPtr businessCategory;
            internal IntPtr telephoneNumber;
            internal IntPtr description;
            internal IntPtr accountNumber;
            internal IntPtr bankId;
            internal IntPtr physicalDelivery;
            internal IntPtr exchangeAddress;
            internal IntPtr notesAddress;
        }
        #endregion

        #region basic_constraints_ex_t
        /// <summary>
        /// ca is unsigned and pathlen signed, both 32-bit; the MarshalAs attributes restate the
        /// default marshaling for these types.
        /// </summary>
        internal struct basic_constraints_ex_t
        {
            [MarshalAs(UnmanagedType.U4)]
            internal uint ca;
            [MarshalAs(UnmanagedType.I4)]
            internal int pathlen;
        }
        #endregion

        #region certificate_t
        /// <summary>
        /// Counted arrays appear as count plus pointer pairs (policyNum/policies,
        /// extkeyusageNum/extKeyUsage, extensionNum/extensions), which the marshaler leaves as raw
        /// pointers. The time fields are uint second counts in the form Time_T2DateTime reads.
        /// Because the struct contains strings it is not blittable, so each call that carries it,
        /// including embedded inside find_param_t, is converted field by field.
        /// </summary>
        internal struct certificate_t
        {
            internal uint fields;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string/*issuer_and_serial_t*/ issuer;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string serialNumber;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string subject;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string algorithm;
            internal uint notBefore;
            internal uint notAfter;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string issuerUID;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string subjectUID;
            internal uint keyUsage;
            internal uint notBeforePrivate;
            internal uint notAfterPrivate;
            internal altname_t issuerAltName;
            internal altname_t subjectAltName;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string keyId;
            internal int policyNum;
            internal IntPtr/*policy_t[]*/ policies;
            internal int extkeyusageNum;
            internal IntPtr/*extkeyusage_t[]*/ extKeyUsage;
            internal int extensionNum;
            internal IntPtr/*extension_t[]*/ extensions;
            internal mem_blk_t certEncoded;
            internal mem_blk_t certHash;
        }
        #endregion
        #region certificate_tt
        /// <summary>
        /// Same field order as certificate_t, with each string replaced by a pointer of the same
        /// size, so it describes the same native record without marshaling any string;
        /// VCERT_CopyCert fills it.
        /// </summary>
        internal struct certificate_tt
        {
            internal uint fields;
            internal IntPtr/*issuer_and_serial_t*/ issuer;
            internal IntPtr serialNumber;
            internal IntPtr/*TCHAR * */ subject;
            internal IntPtr/*TCHAR * */ algorithm;
            internal uint notBefore;
            internal uint notAfter;
            internal IntPtr/*TCHAR * */ issuerUID;
            internal IntPtr/*TCHAR * */ subjectUID;
            internal uint keyUsage;
            internal uint notBeforePrivate;
            internal uint notAfterPrivate;
            internal altname_tt issuerAltName;
            internal altname_tt subjectAltName;
            internal IntPtr/*OCTET_STRING_t**/ keyId;
            internal int policyNum;
            internal IntPtr/*struct policy_tt**/ policies;
            internal int extkeyusageNum;
            internal IntPtr/*extkeyusage_t**/ extKeyUsage;
            internal int extensionNum;
            internal IntPtr/*extension_t**/ extensions;
            internal mem_blk_t certEncoded;
            internal mem_blk_t certHash;
        }
        #endregion
        #region verify_policy_param_t
        internal struct verify_policy_param_t
        {
            internal int size;
            internal uint flag;
            internal IntPtr mycert;
            internal int check_time;
            internal uint keyUsage;
            internal int eku_num;
            internal IntPtr extkeyusages;// extkeyusage_t[]
            internal int policy_num;
            internal IntPtr policies;// policy_t[]
        }
        #endregion
        #region encrypted_info_result_t
        /// <summary>
        /// type holds one of the encrypt_type_t values; recipients points to recipients_num
        /// entries, and sender is embedded as an alt_certid_t.
        /// </summary>
        internal struct encrypted_info_result_t
        {
            internal uint type;
            internal uint recipients_num;
            internal IntPtr recipients;//certid_t*
            internal alt_certid_t sender;
        }
        #endregion
        #region encrypt_param_t
        /// <summary>
        /// receivers points to receiverNum entries, which the caller places in unmanaged memory.
        /// </summary>
        internal struct encrypt_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
            internal int receiverNum;
            internal IntPtr/*alt_certid_t* */ receivers;
        }
        #endregion
        #region add param
        internal struct add_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
        }
        #endregion
        #region XXX VCERT_CERTIFICATE_H :  alt_certificate_t, revcert_t, crl_t, revcert_t
        /// <summary>
        /// Identical to certificate_t except that keyId is a raw pointer instead of a marshaled
        /// string.
        /// </summary>
        internal struct alt_certificate_t
        {
            internal uint fields;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string/*issuer_and_serial_t*/ issuer;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string serialNumber;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string subject;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string algorithm;
            internal uint notBefore;
            internal uint notAfter;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string issuerUID;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string subjectUID;
            internal uint keyUsage;
            internal uint notBeforePrivate;
            internal uint notAfterPrivate;
            internal altname_t issuerAltName;
            internal altname_t subjectAltName;
            internal IntPtr keyId;
            internal int policyNum;
            internal IntPtr/*policy_t[]*/ policies;
            internal int extkeyusageNum;
            internal IntPtr/*extkeyusage_t[]*/ extKeyUsage;
            internal int extensionNum;
            internal IntPtr/*extension_t[]*/ extensions;
            internal mem_blk_t certEncoded;
            internal mem_blk_t certHash;
        }

        /// <summary>
        /// revtime is a uint second count like the certificate times; crl_t reaches these entries
        /// through revcerts, with revcert_num giving the count.
        /// </summary>
        internal struct revcert_t
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string serialNumber;
            internal uint revtime;
            internal int reason;
        }
        #endregion
        #region crl_t

        /// <summary>
        /// VCERT_ParseCrl fills this through an out parameter and VCERT_FreeCrl takes it back by
        /// ref; fields uses the FIELD_CRL_ bits.
        /// </summary>
        internal struct crl_t
        {
            internal uint fields;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string issuer;
            internal uint lastUpdate;
            internal uint nextUpdate;
            internal uint number;
            internal uint revcert_num;
            internal IntPtr/*revcert_t[]*/ revcerts;
            internal mem_blk_t crlEncoded;
            internal mem_blk_t crlHash;
        }
        #endregion
        #endregion

        #region XXX VCERT_VERIFY_H
        // all right moved to struct verify_result_t
        #endregion

        #region XXX VCERT_ASN1_H :  pkcs7_recipient_t, pkcs7_signer_t, pkcs7_info_t, 
        internal struct pkcs7_recipient_t
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string publicKey;
            public issuer_and_serial_t recipient;

        }

        internal struct pkcs7_signer_t
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string digest;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string encryption;
            public issuer_and_serial_t signer;
            internal uint authAttr_num;
            internal IntPtr/*certificateAttribute_t**/ authAttrs;
            internal uint unauthAttr_num;
            internal IntPtr/*certificateAttribute_t**/ unauthAttrs;
        }

        /// <summary>
        /// signers and recipients are pointer plus count pairs to pkcs7_signer_t and
        /// pkcs7_recipient_t entries.
        /// </summary>
        internal struct pkcs7_info_t
        {
            internal uint type;
            internal uint signer_num;
            internal IntPtr/*pkcs7_signer_t**/ signers;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string dataCipher;
            internal uint recipient_num;
            internal IntPtr/*pkcs7_recipient_t**/ recipients;
        }
        #endregion

        #region Signature info XXX VCERT_SIGN_INFO_H
        /// <summary>
        /// Declared as a class, which C# lays out automatically unless told otherwise; the
        /// Sequential layout makes the marshaler map its fields in declaration order, as it does
        /// for the other classes here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class certid_t
        {
            internal int type;
            internal issuer_and_serial_t ias;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string keyId;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class sign_info_t
        {
            internal uint time;
            internal IntPtr signer_certid;

            public sign_info_t()
            {
                time = 0;
                signer_certid = IntPtr.Zero;
            }
        }
        /// <summary>
        /// signNum gives the count of entries reached through infos.
        /// </summary>
        internal struct sign_info_result_t
        {
            internal uint type;
            internal uint signNum;
            internal IntPtr infos;
        }
        #endregion

        #region tsp_response_param_t XXX VCERT_TSP_H
        internal struct tsp_response_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
        }
        #endregion

        #region XXX VCERT_OCSP_H  :
        // ocsp_response_param_t
        internal struct ocsp_response_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
        }
        #endregion

        #region 184655
        #region sign_param_t
        /// <summary>
        /// flag takes the sign FLAG_ bits, such as FLAG_DETACHED or FLAG_SIGN_SENDCHAIN.
        /// </summary>
        internal struct sign_param_t
        {
            internal uint flag;
            internal IntPtr/*certificate_t*<*/mycert;
        }
        #endregion sign_param_t

        #region verify_param_t
        /// <summary>
        /// flag takes the verify FLAG_ bits. policies, extKeyUsage and extensions are count plus
        /// pointer pairs in the same order as in certificate_t.
        /// </summary>
        internal struct verify_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
            internal uint keyUsage;
            internal int policyNum;
            internal IntPtr/*policy_t[]*/ policies;
            internal int extkeyusageNum;
            internal IntPtr/*extkeyusage_t[]*/ extKeyUsage;
            internal int extensionNum;
            internal IntPtr/*extension_t[]*/ extensions;
            internal int nSignToDelete;
            internal int minsigns;
            internal uint info;
        }
        #endregion

        #region verify_result_t  XXX VCERT_H
        /// <summary>
        /// signNum entries are reached through signs.
        /// </summary>
        internal struct verify_result_t
        {
            internal int signNum;
            internal IntPtr/*sign_status_t[] */ signs;
        }

        /// <summary>
        /// The constructor sets type to ByIssuerAndSerial (0) and both pointers to null. With the
        /// uint enum padded before the first pointer, the layout is 24 bytes on a 64-bit process
        /// and 12 on 32-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class alt_certid_t
        {
            internal idchoice_t type;
            internal IntPtr fld1; 
            internal IntPtr fld2;

            public alt_certid_t()
            {
                type = idchoice_t.ByIssuerAndSerial;
                fld1 = IntPtr.Zero;
                fld2 = IntPtr.Zero;
            }
        }


        /// <summary>
        /// Two uint fields then a pointer: 12 bytes on a 32-bit process and 16 on 64-bit, which is
        /// the stride when reading consecutive entries from a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class sign_status_t
        {
            internal uint status;
            internal uint time;
            internal IntPtr cert;

            /// <summary>
            /// Starts as VCERT_E_VERIFY rather than the zero default, which equals VCERT_OK, so an
            /// entry that is never filled reads as a failure.
            /// </summary>
            public sign_status_t()
            {
                status = VCERT_E_VERIFY;
                time = 0;
                cert = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Embeds a whole certificate_t by value instead of a pointer, so its size and layout
        /// differ from sign_status_t and it cannot be used to read the same memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class alt_sign_status_t
        {
            internal uint status;
            internal uint time;
            internal /*alt_*/certificate_t cert;

            public alt_sign_status_t()
            {
                status = VCERT_E_VERIFY;
                time = 0;
                cert = default(certificate_t);
            }
        }
        #endregion

        #region find_param_t
        /// <summary>
        /// certTemplate is embedded by value, so the whole template is marshaled with the call;
        /// mycert stays a raw pointer.
        /// </summary>
        internal struct find_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
            internal /*alt_*/certificate_t certTemplate;
            internal uint info;
        }
        #endregion

        #region const find_result_t
        /// <summary>
        /// certs points to num entries.
        /// </summary>
        internal struct find_result_t
        {
            internal uint num;
            internal IntPtr certs;
        }
        #endregion

        #region decrypt_param_t         XXX VCRT_H
        internal struct decrypt_param_t
        {
            internal uint flag;
            internal IntPtr mycert;
            internal uint info;
        }
        #endregion

        #region decrypt_result_t         XXX VCRT_H
        /// <summary>
        /// Holds exactly one certificate_t, so its size is that of certificate_t, which is the
        /// memory a caller provides where decrypt calls take a raw decrypt_result_t pointer.
        /// </summary>
        internal struct decrypt_result_t
        {
            internal /*alt_*/certificate_t sender;
        }
        #endregion

        #region issuer_and_serial_t certid_t_hash
        /// <summary>
        /// Two ANSI string pointers, embedded by value in certid_t and in the PKCS#7 signer and
        /// recipient records.
        /// </summary>
        internal struct issuer_and_serial_t
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string issuer;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string serialNumber;
        }

        /// <summary>
        /// The uint choice followed by a mem_blk_t, so on 64-bit four padding bytes follow type.
        /// </summary>
        internal struct certid_t_hash
        {
            internal idchoice_t type;
            internal mem_blk_t certHash;
        }
        #endregion

        #region local_param_t
        /// <summary>
        /// size is pointer-sized, so it shifts the offsets of the following fields between 32-bit
        /// and 64-bit processes.
        /// </summary>
        internal struct local_param_t
        {
            internal IntPtr/*uint*/size;
            internal uint flag;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string pse;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string localstore;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string ldap;
        }
        #endregion

        #region import_param_t export_param_t
        /// <summary>
        /// Import and export parameters have the same layout: an int flag from the matching
        /// FLAG_IMPORT_ or FLAG_EXPORT_ group and a certificate pointer.
        /// </summary>
        internal struct import_param_t
        {
            internal int flag;
            internal IntPtr mycert;
        }

        internal struct export_param_t
        {
            internal int flag;
            internal IntPtr mycert;
        }
        #endregion
        #endregion

        #region altname_ex_t
        /// <summary>
        /// othernames points to othername_num entries of two string pointers each;
        /// VCERT_ParseAltnameEx fills this and VCERT_FreeAltnameEx takes it back by ref.
        /// </summary>
        internal struct altname_ex_t
        {
            internal uint othername_num;
            internal IntPtr/*othername_t**/ othernames;
        }
        #endregion
    }
}
