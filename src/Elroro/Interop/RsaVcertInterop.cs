/*
 * Passes calls from managed code into the native library named by DllName through platform invoke,
 * without adding any logic of its own. The private nested Impl class holds the extern
 * declarations, and each override in RsaVcertInterop hands its arguments unchanged to the Impl
 * member of the same name. It then returns whatever that member returns, so UInt32 status codes
 * reach the caller raw and are never checked or translated here. Data crosses as mem_blk_t and
 * parameter structs passed by reference, as ANSI strings and as raw IntPtr pointers. Some calls
 * are meant to be chained: InitMinimal, Initialize or InitializeEx write the contextHandle that
 * most later calls take, and each Str Init, Update and Final group passes one hStr variable from
 * step to step.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro.Interop {
    /// <summary>
    /// Concrete VcertInterop that keeps no fields and no state of its own, so instances are
    /// interchangeable and any thread-safety depends entirely on the native library. The only thing
    /// tying it to a particular library is the DllName constant used by every Impl declaration.
    /// Each override is a single forwarding call, and ref and out arguments are passed straight
    /// through, so native code reads and writes the caller's own variables with no copy in the
    /// wrapper.
    /// </summary>
    internal class RsaVcertInterop : VcertInterop {

        /// <summary>
        /// Attribute arguments must be compile-time constants, so the library name is a const
        /// rather than a settable field. The runtime resolves this bare file name with its normal
        /// native library search on the first call to any Impl member. A missing file therefore
        /// shows up at that call as DllNotFoundException, and a missing export as
        /// EntryPointNotFoundException, not when this class is created.
        /// </summary>
        private const String DllName = "rpki1.dll";
        private const String LowLevelDllName = "rpki.dll";


        /// <summary>
        /// Declared without an access modifier, so it is private to RsaVcertInterop and the externs
        /// can be reached only through the overrides below. Every declaration uses CharSet.Ansi, so
        /// String and StringBuilder arguments cross as null-terminated single-byte text in the
        /// system code page, and characters outside that code page do not survive the conversion.
        /// StdCall matters only in a 32-bit x86 process; a 64-bit process uses the platform's
        /// single calling convention whatever is written here.
        /// </summary>
        static class Impl {
            // Adds the given cert or crl to this cert store
            [DllImport(DllName, EntryPoint = "VCERT_AddCertificate", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_AddCertificate(
                [In]IntPtr handle,
                [In]ref add_param_t pAddPara,
                [In]ref mem_blk_t cert);

            // Adds the given cert or crl to this cert store
            [DllImport(DllName, EntryPoint = "VCERT_AddCRL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_AddCRL(
                [In]IntPtr handle,
                [In]ref add_param_t pAddPara,
                [In]ref mem_blk_t cert);

            // Enumerates installed registry crypt providers
            [DllImport(DllName, EntryPoint = "VCERT_QueryRegistryProfile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_QueryRegistryProfile(
                [In]IntPtr handle,
                StringBuilder str,
                [In]UInt32 len,    //Byte count
                [In]UInt32 index);

            // Creates a registry profile
            [DllImport(DllName, EntryPoint = "VCERT_CreateRegistryProfile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_CreateRegistryProfile(
                [In]IntPtr handle,
                [In, MarshalAs(UnmanagedType.LPStr)]String profile,
                [In]String psePAth,
                [In]Int32 flags);

            /// <summary>
            /// Like the four declarations above it and the next one, this sets no ExactSpelling.
            /// With CharSet.Ansi on Windows, the runtime may therefore also look for an A-suffixed
            /// export when the plain name is not found, while later declarations bind only the
            /// exact name. Both arrays cross as pointers to their first element with no length
            /// attached, so ncerts and ncrl are the only counts native code sees: three certificate
            /// blocks go with ncerts = 3. Being [In] only, the arrays are not copied back.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_CreateCertificateStore", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_CreateCertificateStore(
                [In] IntPtr contextHandle,
                [In] mem_blk_t[] certs,
                [In] UInt32 ncerts,
                [In] mem_blk_t[] crls,
                [In] UInt32 ncrl,
                [In, Out] ref String psestore,
                [In, Out] ref String localstore,
                [In] Int32 flags);

            /// <summary>
            /// reqtmpl goes by reference as input, and xmlreq is declared out. C# therefore accepts
            /// an unassigned variable for xmlreq and treats it as assigned once the call returns.
            /// flags comes before the template here, whereas most other calls put their parameter
            /// struct first.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_CreateXmlRequest", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_CreateXmlRequest(
                [In] IntPtr contextHandle,
                [In] Int32 flags,
                [In] ref certificate_t reqtmpl,
                [Out] out mem_blk_t xmlreq);

            /// <summary>
            /// One of three members that write a context handle through an out IntPtr. Managed code
            /// never looks inside that value; it only hands it back as contextHandle to the calls
            /// below. This form takes nothing else: no profile, flags or provider.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_InitMinimal", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_InitMinimal(
                [Out] out IntPtr contextHandle);

            /// <summary>
            /// profile is converted to an ANSI string, and a null String reaches native code as a
            /// null pointer. flag crosses as a 32-bit unsigned value. The handle comes back only
            /// through the out parameter, so callers read the UInt32 status before relying on
            /// contextHandle.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_Initialize", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_Initialize(
                [In, MarshalAs(UnmanagedType.LPStr)] String profile,
                [In] UInt32 flag,
                [Out] out IntPtr contextHandle);
            
            /// <summary>
            /// Only the mem_blk_t struct itself is marshalled. If it holds a pointer, the memory
            /// behind that pointer is neither copied nor pinned by this call, so the caller keeps
            /// it valid until the call returns.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SetAuthData", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SetAuthData(
                [In]IntPtr contextHandle,
                [In]ref mem_blk_t auth);

            /// <summary>
            /// Third way to obtain a context handle. prov is the only argument here with neither
            /// ref nor out, so nothing native code does to it is written back into the caller's
            /// variable, while param goes by reference.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_InitializeEx", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_InitializeEx(
                [In] crypt_prov_t prov,
                [In] ref local_param_t param,
                [Out] out IntPtr contextHandle);

            /// <summary>
            /// The handle is passed by value. Whatever native code does with it, the caller's
            /// IntPtr variable still holds the same value after the call, and clearing it stays the
            /// caller's job.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_Uninitialize", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_Uninitialize(
                [In] IntPtr contextHandle);

            /// <summary>
            /// Returns the handle directly as IntPtr rather than a UInt32 status with an out
            /// parameter. The returned value is therefore the only thing the caller can inspect
            /// after this call.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DuplicateContext", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern IntPtr VCERT_DuplicateContext(
                [In] IntPtr contextHandle);

            /// <summary>
            /// hash is [In, Out], so native code sees the caller's current mem_blk_t and the caller
            /// sees it as it stands afterwards; data is input only. If mem_blk_t is blittable it is
            /// pinned and passed in place, and the In/Out marking only changes behavior when the
            /// layout forces a copy.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_HashMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_HashMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t data,
                [In, Out] ref mem_blk_t hash);

            /// <summary>
            /// Same output shape as HashMem, but the input is a path string rather than a memory
            /// block. Because the path is converted to ANSI, file names containing characters
            /// outside the current code page may not reach native code intact.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_HashFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_HashFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, Out] ref mem_blk_t hash);

            /// <summary>
            /// Besides the input data, this takes two separate [In, Out] blocks, signIn and
            /// signOut. Both are passed by reference, so native code sees their current contents
            /// and any changes come back to the caller.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignMem(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In] ref mem_blk_t data,
                [In, Out] ref mem_blk_t signIn,
                [In, Out] ref mem_blk_t signOut);

            /// <summary>
            /// Path-based form of SignMem. data, signIn and signOut are three ANSI path strings, so
            /// no output block comes back into managed memory; a null String for any of them
            /// arrives as a null pointer.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignFile(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String signOut);

            /// <summary>
            /// verifyResult is [In, Out] ref rather than out, so C# requires the caller to pass an
            /// assigned verify_result_t, for example default(verify_result_t). FreeVerifyResult
            /// takes this same struct type by reference. inSign is input only here.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyMem(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In] ref mem_blk_t data,
                [In] ref mem_blk_t inSign,
                [In, Out] ref mem_blk_t output,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// Same verify_result_t handling as VerifyMem, but with three ANSI paths instead of
            /// memory blocks. Only the result struct carries data back into managed memory.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyFile(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String signOut,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// signInfo is a pure out struct, so an unassigned local is accepted.
            /// FreeSignedInfoResult takes the same type by reference.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignedInfoMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignedInfoMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t sign,
                [Out] out sign_info_result_t signInfo);

            /// <summary>
            /// Path form of SignedInfoMem. FileIn is converted to ANSI, and the result struct is
            /// written the same way.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignedInfoFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignedInfoFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [Out] out sign_info_result_t signInfo);

            /// <summary>
            /// Writes an encrypted_info_result_t through out. The same type is what
            /// FreeEncryptedInfoResult accepts, and it is also the element type of the arrays in
            /// the Container info calls.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_EncryptedInfoMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_EncryptedInfoMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encrypted,
                [Out] out encrypted_info_result_t encryptedInfo);

            /// <summary>
            /// Path form of EncryptedInfoMem; FileIn is an ANSI path and the output struct is
            /// handled the same way.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_EncryptedInfoFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_EncryptedInfoFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [Out] out encrypted_info_result_t encryptedInfo);

            /// <summary>
            /// Both arrays travel as pointers to their first element and no length is passed, so
            /// their sizes are settled only by agreement with native code, and the caller allocates
            /// them to that size. [In, Out] copies the elements back into the managed arrays after
            /// the call. The Int32[] is blittable and is pinned rather than copied.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ContainerEncryptedInfoMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ContainerEncryptedInfoMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encrypted,
                [In, Out] encrypted_info_result_t[] encryptedInfos,
                [In, Out] Int32[] status_values);

            /// <summary>
            /// Same array contract as ContainerEncryptedInfoMem; only the source differs, given
            /// here as an ANSI path in the parameter named encrypted.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ContainerEncryptedInfoFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ContainerEncryptedInfoFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String encrypted,
                [In, Out] encrypted_info_result_t[] encryptedInfos,
                [In, Out] Int32[] status_values);

            /// <summary>
            /// Takes a verify_param_t and a sign_param_t in one call. Here inSign is [In, Out],
            /// whereas VerifyMem takes it as [In], so changes native code makes to it reach the
            /// caller. verifyResult follows the same ref rules as in VerifyMem.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyAndSignMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyAndSignMem(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In] ref sign_param_t signParam,
                [In] ref mem_blk_t data,
                [In, Out] ref mem_blk_t inSign,
                [In, Out] ref mem_blk_t outSign,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// Path form of VerifyAndSignMem. data, inSign and outSign are ANSI paths, and only
            /// verifyResult is marshalled back into managed memory.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyAndSignFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyAndSignFile(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In] ref sign_param_t signParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String inSign,
                [In, MarshalAs(UnmanagedType.LPStr)] String outSign,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// data goes in by reference and output is [In, Out]. The caller's output variable is
            /// therefore both read before and updated after the native call.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_EncryptMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_EncryptMem(
                [In] IntPtr contextHandle,
                [In] ref encrypt_param_t encryptParam,
                [In] ref mem_blk_t data,
                [In, Out] ref mem_blk_t output);

            /// <summary>
            /// Path form of EncryptMem; FileIn and FileOut are separate ANSI paths, and nothing but
            /// the status code returns to managed code.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_EncryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_EncryptFile(
                [In] IntPtr contextHandle,
                [In] ref encrypt_param_t encryptParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileOut);

            /// <summary>
            /// contextHandles and status_values are raw IntPtr values, unlike the Int32[] in
            /// ContainerEncryptedInfoMem, so the marshaller neither allocates nor copies what they
            /// point to. The caller prepares that memory, for example with Marshal.AllocHGlobal,
            /// keeps it alive for the call, and reads any values from it afterwards with
            /// Marshal.Copy.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ContainerEncryptMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ContainerEncryptMem(
                [In] IntPtr contextHandles,
                [In] ref encrypt_param_t encryptParam,
                [In] ref mem_blk_t data,
                [In, Out] ref mem_blk_t output,
                [In] IntPtr status_values);

            /// <summary>
            /// decryptResult is a raw pointer, not a struct reference, so the caller provides its
            /// target memory and the marshaller does nothing with it. FreeDecryptResult takes a
            /// pointer of the same form.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DecryptMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_DecryptMem(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In] ref mem_blk_t input,
                [In, Out] ref mem_blk_t output,
                [In] IntPtr decryptResult);

            /// <summary>
            /// Path form of DecryptMem with the same raw decryptResult pointer; only the input and
            /// output locations change from blocks to ANSI paths.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DecryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_DecryptFile(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileOut,
                [In] IntPtr decryptResult);

            /// <summary>
            /// Combines the raw-pointer style of ContainerEncryptMem with the decryptResult pointer
            /// of DecryptMem. Both IntPtr arguments must point to memory the caller has prepared
            /// and keeps valid for the call.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ContainerDecryptMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ContainerDecryptMem(
                [In] IntPtr contextHandles,
                [In] ref decrypt_param_t decryptParam,
                [In] ref mem_blk_t input,
                [In, Out] ref mem_blk_t output,
                [In] IntPtr decryptResult,
                [In] IntPtr status_values);

            /// <summary>
            /// Takes signParam before encryptParam, in the order of its name. The two structs have
            /// different types, so passing them the wrong way round does not compile.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignAndEncryptMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignAndEncryptMem(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In] ref encrypt_param_t encryptParam,
                [In] ref mem_blk_t input,
                [In, Out] ref mem_blk_t output);

            /// <summary>
            /// Path form of SignAndEncryptMem; input and output are ANSI paths, and the parameter
            /// structs are passed the same way.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignAndEncryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignAndEncryptFile(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In] ref encrypt_param_t encryptParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String input,
                [In, MarshalAs(UnmanagedType.LPStr)] String output);

            /// <summary>
            /// Mixes two result styles. decryptResult is a raw pointer whose memory the caller
            /// supplies, while verifyResult is a struct passed by reference and copied back. These
            /// match the parameter types of FreeDecryptResult and FreeVerifyResult respectively.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DecryptAndVerifyMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_DecryptAndVerifyMem(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In] ref verify_param_t verifyParam,
                [In] ref mem_blk_t input,
                [In, Out] ref mem_blk_t output,
                [In] IntPtr decryptResult,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// Path form of DecryptAndVerifyMem, with the same split between the raw decryptResult
            /// pointer and the by-reference verifyResult.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DecryptAndVerifyFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_DecryptAndVerifyFile(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In] ref verify_param_t verifyParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String input,
                [In, MarshalAs(UnmanagedType.LPStr)] String output,
                [In] IntPtr decryptResult,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// findResult is out, so an unassigned variable is accepted. The find_result_t written
            /// here is the type FreeFindResult takes by reference.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FindCert", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_FindCert(
                [In] IntPtr contextHandle,
                [In] ref find_param_t findParam,
                [Out] out find_result_t findResult);

            /// <summary>
            /// len is a signed Int32 and is passed on unchanged, so a negative value reaches native
            /// code as is. random is [In, Out], so the caller's block is both supplied and updated.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_GenRandom", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_GenRandom(
                [In] IntPtr contextHandle,
                [In] Int32 len,
                [In, Out] ref mem_blk_t random);

            /// <summary>
            /// Takes data and sign as separate input blocks and writes through the [In, Out] output
            /// block.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_AttachSignMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_AttachSignMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t data,
                [In] ref mem_blk_t sign,
                [In, Out] ref mem_blk_t output);

            /// <summary>
            /// Path form of AttachSignMem: three ANSI paths, and only the status code comes back.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_AttachSignFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_AttachSignFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String sign,
                [In, MarshalAs(UnmanagedType.LPStr)] String output);

            /// <summary>
            /// The reverse shape of AttachSignMem: one input block and two [In, Out] blocks, data
            /// and sign, that native code may update.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DetachSignMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_DetachSignMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t input,
                [In, Out] ref mem_blk_t data,
                [In, Out] ref mem_blk_t sign);

            /// <summary>
            /// Path form of DetachSignMem; input, data and sign are all ANSI paths.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DetachSignFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_DetachSignFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String input,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String sign);

            /// <summary>
            /// Takes no context handle and returns a signed Int32 rather than the UInt32 used by
            /// most calls here, so its result is not in the same form as the status codes.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_Match", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern Int32 VCERT_Match(
                [In, MarshalAs(UnmanagedType.LPStr)] String template_string,
                [In, MarshalAs(UnmanagedType.LPStr)] String string2compare);

            /// <summary>
            /// mycert is a raw pointer passed through unchanged; no struct is marshalled for it.
            /// sign is [In, Out].
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_SignHashMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_SignHashMem(
                [In] IntPtr contextHandle,
                [In] IntPtr mycert,
                [In] ref mem_blk_t hash,
                [In, Out] ref mem_blk_t sign);

            /// <summary>
            /// sender, hash and sign are all declared input only, so the UInt32 return is the only
            /// output this declaration defines.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyHashMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyHashMem(
                [In] IntPtr contextHandle,
                [In] IntPtr mycert,
                [In] ref mem_blk_t sender,
                [In] ref mem_blk_t hash,
                [In] ref mem_blk_t sign);

            /// <summary>
            /// enccert goes in by reference and cert is written through out as a certificate_t, the
            /// same type CreateXmlRequest takes as its template.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyCert", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyCert(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t param,
                [In] ref mem_blk_t enccert,
                [Out] out certificate_t cert);

            /// <summary>
            /// Uses the same verify_policy_param_t as VerifyCrlPolicy, so one parameter struct can
            /// serve both; cert is input only.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyCertificatePolicy", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyCertificatePolicy(
                [In] IntPtr contextHandle,
                [In] ref verify_policy_param_t param,
                [In] ref mem_blk_t cert);

            /// <summary>
            /// Same shape as VerifyCertificatePolicy, with a CRL block in place of a certificate
            /// block.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_VerifyCrlPolicy", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_VerifyCrlPolicy(
                [In] IntPtr contextHandle,
                [In] ref verify_policy_param_t param,
                [In] ref mem_blk_t crl);

            /// <summary>
            /// Takes no context handle, and all three arguments are raw pointer-sized values.
            /// inbufsiz is an IntPtr, so its width follows the process: 4 bytes when 32-bit, 8 when
            /// 64-bit; new IntPtr(100) passes 100 either way. The buffers must be unmanaged or
            /// pinned, because nothing is marshalled for them.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_EncodeMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern IntPtr VCERT_EncodeMem(
                [In] IntPtr outbuf,
                [In] IntPtr inbuf,
                [In] IntPtr inbufsiz);

            /// <summary>
            /// Same argument shape as EncodeMem, and the IntPtr result is likewise handed back with
            /// no conversion.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_DecodeMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern IntPtr VCERT_DecodeMem(
                [In] IntPtr outbuf,
                [In] IntPtr inbuf,
                [In] IntPtr inbufsiz);

            /// <summary>
            /// Takes the handle and a certificate block by reference, both as input only; the
            /// result is only the status code.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ShowCertificate", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ShowCertificate(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t cert);

            /// <summary>
            /// Takes nothing but the context handle, so any effect lies entirely in native state
            /// tied to that handle.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_UpdateCRLs", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_UpdateCRLs(
                [In] IntPtr contextHandle);

            /// <summary>
            /// in_cert is a certificate_t, but out_cert has the distinct type certificate_tt, so
            /// the result cannot be stored in a certificate_t variable.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_CopyCert", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_CopyCert(
                [In] IntPtr contextHandle,
                [In] ref certificate_t in_cert,
                [Out] out certificate_tt out_cert);

            /// <summary>
            /// Unlike ParseCrl, the result target cert is a raw IntPtr, so the caller allocates the
            /// memory it points to and keeps it valid. info is passed through as a plain UInt32.
            /// FreeCert takes its cert argument as a raw pointer the same way.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ParseCert", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ParseCert(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encCert,
                [In] UInt32 info,
                [In] IntPtr cert);

            /// <summary>
            /// crl is written through out as a crl_t, and FreeCrl takes that same type by
            /// reference. info is passed unchanged, as in ParseCert.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ParseCrl", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ParseCrl(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encCrl,
                [In] UInt32 info,
                [Out] out crl_t crl);
                
            /// <summary>
            /// Writes an altname_ex_t through out; FreeAltnameEx takes this type by reference.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ParseAltnameEx", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ParseAltnameEx(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encAltname,
                [Out] out altname_ex_t altname);

            /// <summary>
            /// Writes a basic_constraints_ex_t through out from an encoded block given by
            /// reference.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ParseBasicConstraintsEx", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ParseBasicConstraintsEx(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encBc,
                [Out] out basic_constraints_ex_t bc);

            /// <summary>
            /// param and obj are both input only; the UInt32 status is the only result.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ImportMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ImportMem(
                [In] IntPtr contextHandle,
                [In] ref import_param_t param,
                [In] ref mem_blk_t obj);

            /// <summary>
            /// Path form of ImportMem; obj is an ANSI path rather than a block.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ImportFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ImportFile(
                [In] IntPtr contextHandle,
                [In] ref import_param_t param,
                [In, MarshalAs(UnmanagedType.LPStr)] String obj);

            /// <summary>
            /// output is [In, Out], so the caller passes an assigned mem_blk_t and receives it
            /// updated.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ExportMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ExportMem(
                [In] IntPtr contextHandle,
                [In] ref export_param_t param,
                [In, Out] ref mem_blk_t output);

            /// <summary>
            /// Path form of ExportMem; output is an ANSI path, so nothing is copied back.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_ExportFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_ExportFile(
                [In] IntPtr contextHandle,
                [In] ref export_param_t param,
                [In, MarshalAs(UnmanagedType.LPStr)] String output);

            /// <summary>
            /// Returns void, so this declaration gives no way to report failure. ptr is passed as
            /// is, IntPtr.Zero included.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeMem(
                [In] IntPtr contextHandle,
                [In] IntPtr ptr);

            /// <summary>
            /// No context handle. str is the buffer the marshaller allocates from the
            /// StringBuilder's capacity and copies back as text, up to the first null. len is
            /// pointer-sized, so a 512-capacity builder pairs with new IntPtr(512). The IntPtr
            /// return is not converted to a string.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_GetErrorText", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern IntPtr VCERT_GetErrorText(
                [In] UInt32 err,
                [MarshalAs(UnmanagedType.LPStr), In, Out] StringBuilder str,
                [In] IntPtr len);

            /// <summary>
            /// line is a ref UInt32, so native code may overwrite the caller's counter. error, file
            /// and data are marked input only.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_GetErrorLineEx", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_GetErrorLineEx(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t error,
                [In] ref mem_blk_t file,
                [In, Out] ref UInt32 line,
                [In] ref mem_blk_t data);

            /// <summary>
            /// cert is a raw pointer, matching the IntPtr form ParseCert uses for its target; the
            /// call returns void.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeCert", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeCert(
                [In] IntPtr contextHandle,
                [In] IntPtr cert);

            /// <summary>
            /// Passes the address of the caller's crl_t, the type ParseCrl writes, and returns no
            /// status.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeCrl", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeCrl(
                [In] IntPtr contextHandle,
                [In] ref crl_t cert);

            /// <summary>
            /// Takes the caller's altname_ex_t by reference, the type ParseAltnameEx writes; no
            /// status comes back.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeAltnameEx", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeAltnameEx(
                [In] IntPtr contextHandle,
                [In] ref altname_ex_t altname);

            /// <summary>
            /// Takes the verify_result_t that the Verify calls use, by reference; returns void.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeVerifyResult", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeVerifyResult(
                [In] IntPtr contextHandle,
                [In] ref verify_result_t result);

            /// <summary>
            /// Takes the sign_info_result_t written by SignedInfoMem or SignedInfoFile, by
            /// reference.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeSignedInfoResult", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeSignedInfoResult(
                [In] IntPtr contextHandle,
                [In] ref sign_info_result_t result);

            /// <summary>
            /// Takes one encrypted_info_result_t by reference. Results held in the arrays of the
            /// Container info calls are single elements of this type.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeEncryptedInfoResult", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeEncryptedInfoResult(
                [In] IntPtr contextHandle,
                [In] ref encrypted_info_result_t result);

            /// <summary>
            /// result is a raw pointer, the same form the decrypt calls take for decryptResult.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeDecryptResult", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeDecryptResult(
                [In] IntPtr contextHandle,
                [In] IntPtr result);

            /// <summary>
            /// Takes the find_result_t written by FindCert, by reference; returns void.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreeFindResult", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreeFindResult(
                [In] IntPtr contextHandle,
                [In] ref find_result_t result);

            /// <summary>
            /// cmd is a plain signed command number passed unchanged. data is [In, Out], so the
            /// same block carries input and output.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_Ctrl", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_Ctrl(
                [In] IntPtr contextHandle,
                [In] Int32 cmd,
                [In, Out] ref mem_blk_t data);

            /// <summary>
            /// mycert is a raw pointer and func a signed number; data is [In, Out].
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_Authorize", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_Authorize(
                [In] IntPtr contextHandle,
                [In] IntPtr mycert,
                [In] Int32 func,
                [In, Out] ref mem_blk_t data);

            /// <summary>
            /// Same shape as OcspSignResponse; only the response parameter struct type differs.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_TspSignResponse", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_TspSignResponse(
                [In] IntPtr contextHandle,
                [In] ref tsp_response_param_t responsePara,
                [In] ref mem_blk_t request,
                [In, Out] ref mem_blk_t response);

            /// <summary>
            /// Takes the request block as input, and the response block is [In, Out].
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_OcspSignResponse", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_OcspSignResponse(
                [In] IntPtr contextHandle,
                [In] ref ocsp_response_param_t responsePara,
                [In] ref mem_blk_t request,
                [In, Out] ref mem_blk_t response);

            /// <summary>
            /// Opens a chain: hStr is written here through out and then passed by ref to
            /// StrSignUpdateMem and StrSignFinalMem. The caller keeps using the same variable, so
            /// any new value native code writes back is the one passed at the next step.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrSignInitMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrSignInitMem(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In] ref mem_blk_t signIn,
                [Out] out IntPtr hStr);

            /// <summary>
            /// hStr is ref, so this step may replace the value the caller holds; the updated
            /// variable is what the next call must receive. data is one input block per call.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrSignUpdateMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrSignUpdateMem(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In, Out] ref IntPtr hStr,
                [In] ref mem_blk_t data);

            /// <summary>
            /// Closes the chain begun by StrSignInitMem, still passing hStr by ref; sign_out is
            /// [In, Out].
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrSignFinalMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrSignFinalMem(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In, Out] ref IntPtr hStr,
                [In, Out] ref mem_blk_t sign_out);

            /// <summary>
            /// Path form of the Str sign chain: one call with three ANSI paths and no hStr.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrSignFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrSignFile(
                [In] IntPtr contextHandle,
                [In] ref sign_param_t signParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String signOut);

            /// <summary>
            /// Opens the verify chain: the signature block goes in here and hStr is written through
            /// out for StrVerifyUpdateMem and StrVerifyFinalMem.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrVerifyInitMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrVerifyInitMem(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In] ref mem_blk_t signIn,
                [Out] out IntPtr hStr);

            /// <summary>
            /// Like StrSignUpdateMem, takes hStr by ref and one input data block per call.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrVerifyUpdateMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrVerifyUpdateMem(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In, Out] ref IntPtr hStr,
                [In] ref mem_blk_t data);

            /// <summary>
            /// Closes the verify chain. Besides the ref hStr, it takes sign_out and a
            /// verify_result_t, both [In, Out], like VerifyMem.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrVerifyFinalMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrVerifyFinalMem(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In, Out] ref IntPtr hStr,
                [In, Out] ref mem_blk_t sign_out,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// Path form of the verify chain, with the same verifyResult handling as VerifyFile.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrVerifyFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrVerifyFile(
                [In] IntPtr contextHandle,
                [In] ref verify_param_t verifyParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String data,
                [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String signOut,
                [In, Out] ref verify_result_t verifyResult);

            /// <summary>
            /// Opens the encrypt chain from parameters alone, with no data; hStr is written through
            /// out.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrEncryptInitMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrEncryptInitMem(
                [In] IntPtr contextHandle,
                [In] ref encrypt_param_t encryptParam,
                [Out] out IntPtr hStr);

            /// <summary>
            /// Each call takes an input block and fills an [In, Out] output block, so the caller
            /// gathers output from every update step, not only from the final one.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrEncryptUpdateMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrEncryptUpdateMem(
                [In] IntPtr contextHandle,
                [In] ref encrypt_param_t encryptParam,
                [In, Out] ref IntPtr hStr,
                [In] ref mem_blk_t data_in,
                [In, Out] ref mem_blk_t data_out);

            /// <summary>
            /// Closes the encrypt chain, taking hStr by ref and writing through one more [In, Out]
            /// output block.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrEncryptFinalMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrEncryptFinalMem(
                [In] IntPtr contextHandle,
                [In] ref encrypt_param_t encryptParam,
                [In, Out] ref IntPtr hStr,
                [In, Out] ref mem_blk_t data_out);

            /// <summary>
            /// Path form of the encrypt chain: two ANSI paths and no hStr.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrEncryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrEncryptFile(
                [In] IntPtr contextHandle,
                [In] ref encrypt_param_t encryptParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileOut);

            /// <summary>
            /// Unlike StrEncryptInitMem, this takes data already here: data_in is [In, Out] and
            /// bytes_left is a ref UInt32, so both may come back changed along with the new hStr.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrDecryptInitMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrDecryptInitMem(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In, Out] ref mem_blk_t data_in,
                [In, Out] ref UInt32 bytes_left,
                [Out] out IntPtr hStr);

            /// <summary>
            /// bytes_left is ref again, so the caller's counter carries from call to call. data_in
            /// is input only here, whereas StrDecryptInitMem declares it [In, Out].
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrDecryptUpdateMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrDecryptUpdateMem(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In, Out] ref IntPtr hStr,
                [In] ref mem_blk_t data_in,
                [In, Out] ref UInt32 bytes_left,
                [In, Out] ref mem_blk_t data_out);

            /// <summary>
            /// decryptResult is an IntPtr passed by value, so its [In, Out] marking cannot return a
            /// new pointer value; only memory it points to can carry results.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrDecryptFinalMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrDecryptFinalMem(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In, Out] ref IntPtr hStr,
                [In, Out] IntPtr decryptResult);

            /// <summary>
            /// Same as above: [Out] on a by-value IntPtr does not return a pointer value, so the
            /// caller supplies the memory decryptResult points to.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrDecryptFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrDecryptFile(
                [In] IntPtr contextHandle,
                [In] ref decrypt_param_t decryptParam,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileOut,
                [Out] IntPtr decryptResult);

            /// <summary>
            /// Same shape as EncryptedInfoMem, writing an encrypted_info_result_t through out.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrEncryptedInfoMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrEncryptedInfoMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t encrypted,
                [Out] out encrypted_info_result_t encryptedInfo);

            /// <summary>
            /// Path form of StrEncryptedInfoMem; FileIn is converted to ANSI.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_StrEncryptedInfoFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_StrEncryptedInfoFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
                [Out] out encrypted_info_result_t encryptedInfo);

            /// <summary>
            /// info is a raw pointer to memory the caller provides; FreePkcs7Info takes a pointer
            /// of the same form.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_GetPkcs7InfoMem", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_GetPkcs7InfoMem(
                [In] IntPtr contextHandle,
                [In] ref mem_blk_t pkcs7,
                [In, Out] IntPtr info);

            /// <summary>
            /// Path form of GetPkcs7InfoMem, with the same raw info pointer.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_GetPkcs7InfoFile", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern UInt32 VCERT_GetPkcs7InfoFile(
                [In] IntPtr contextHandle,
                [In, MarshalAs(UnmanagedType.LPStr)] String pkcs7,
                [In, Out] IntPtr info);

            /// <summary>
            /// Returns void and takes info as a raw pointer, as the GetPkcs7Info calls do.
            /// </summary>
            [DllImport(DllName, EntryPoint = "VCERT_FreePkcs7Info", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            internal static extern void VCERT_FreePkcs7Info(
                [In] IntPtr contextHandle,
                [In] IntPtr info);


        }

        // Enumerates installed registry crypt providers
        internal override UInt32 VCERT_QueryRegistryProfile(
            [In] IntPtr handle,
            StringBuilder str,
            [In] UInt32 len,
            [In] UInt32 index)
        {
            // The [In] attributes on this override are only metadata for a managed call;
            // marshalling follows the Impl declaration, where the builder's capacity sets the
            // buffer size.
            return Impl.VCERT_QueryRegistryProfile(handle, str, len, index);
        }

        // Creates a registry profile
        internal override UInt32 VCERT_CreateRegistryProfile(
            [In] IntPtr handle,
            [In] String profile,
            [In] String psePath,
            [In] Int32 flags)
        {
            // psePath has no MarshalAs in Impl, but CharSet.Ansi still converts it to ANSI exactly
            // like profile.
            return Impl.VCERT_CreateRegistryProfile(handle, profile, psePath, flags);
        }

        // Adds the given cert or crl to this cert store
        internal override UInt32 VCERT_AddCertificate(
            [In] IntPtr handle,
            [In] ref add_param_t pAddPara,
            [In] ref mem_blk_t cert)
        {
            // The ref arguments are forwarded as ref, so native code works directly on the
            // caller's pAddPara and cert, with no copy in this wrapper.
            return Impl.VCERT_AddCertificate(handle, ref pAddPara, ref cert);
        }

        // Adds the given cert or crl to this cert store
        internal override UInt32 VCERT_AddCRL(
            [In] IntPtr handle,
            [In] ref add_param_t pAddPara,
            [In] ref mem_blk_t cert)
        {
            // Same forwarding as VCERT_AddCertificate, but it reaches a different export.
            return Impl.VCERT_AddCRL(handle, ref pAddPara, ref cert);
        }

        /// <summary>
        /// Forwards both string references unchanged, so ANSI conversion happens once, at the Impl
        /// boundary.
        /// </summary>
        internal override UInt32 VCERT_CreateCertificateStore(
            [In] IntPtr handle,
            [In] mem_blk_t[] certs,
            [In] UInt32 ncerts,
            [In] mem_blk_t[] crls,
            [In] UInt32 ncrl,
            [In, Out] ref String psestore,
            [In, Out] ref String localstore,
            [In] Int32 flags)
        {
            // For each ref String, native code receives the address of an ANSI string pointer.
            // Whatever pointer it leaves there is turned into a new managed String on return, and
            // the marshaller takes over that native buffer.
            return Impl.VCERT_CreateCertificateStore(handle, certs, ncerts, crls, ncrl, ref psestore, ref localstore, flags);
        }

        internal override UInt32 VCERT_CreateXmlRequest(
            [In] IntPtr handle,
            [In] Int32 flags,
            [In] ref certificate_t reqtmpl,
            [Out] out mem_blk_t xmlreq)
        {
            // out xmlreq is forwarded directly, so the caller's variable is assigned by the native
            // call itself.
            return Impl.VCERT_CreateXmlRequest(handle, flags, ref reqtmpl, out xmlreq);
        }

        internal override UInt32 VCERT_InitMinimal(
            [Out] out IntPtr contextHandle)
        {
            // The caller's own variable is the out target, so a handle written by native code
            // reaches it with no intermediate copy.
            return Impl.VCERT_InitMinimal(out contextHandle);
        }

        internal override UInt32 VCERT_Initialize(
            [In] String profile,
            [In] UInt32 flag,
            [Out] out IntPtr contextHandle)
        {
            // Forwards profile and flag unchanged; the handle lands in the caller's variable as in
            // VCERT_InitMinimal.
            return Impl.VCERT_Initialize(profile, flag, out contextHandle);
        }

        internal override UInt32 VCERT_SetAuthData(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t auth)
        {
            // Forwards auth by ref, so the marshaller reads the caller's own struct.
            return Impl.VCERT_SetAuthData(contextHandle, ref auth);
        }

        internal override UInt32 VCERT_InitializeEx(
            [In] crypt_prov_t prov,
            [In] ref local_param_t param,
            [Out] out IntPtr contextHandle)
        {
            // prov is forwarded by value, while param and contextHandle keep their ref and out
            // aliasing to the caller.
            return Impl.VCERT_InitializeEx(prov, ref param, out contextHandle);
        }

        internal override UInt32 VCERT_Uninitialize(
            [In] IntPtr contextHandle)
        {
            // Passes the handle by value, so the caller's variable is unchanged by this call.
            return Impl.VCERT_Uninitialize(contextHandle);
        }

        internal override IntPtr VCERT_DuplicateContext(
            [In] IntPtr contextHandle)
        {
            // Returns the IntPtr from Impl as is.
            return Impl.VCERT_DuplicateContext(contextHandle);
        }

        internal override UInt32 VCERT_HashMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t data,
            [In, Out] ref mem_blk_t hash)
        {
            // Both blocks are forwarded by ref; hash reflects the native result once this returns.
            return Impl.VCERT_HashMem(contextHandle, ref data, ref hash);
        }

        /// <summary>
        /// MarshalAs on this override's parameter has no effect on a managed call; only the
        /// attribute in Impl governs the conversion.
        /// </summary>
        internal override UInt32 VCERT_HashFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, Out] ref mem_blk_t hash)
        {
            return Impl.VCERT_HashFile(contextHandle, data, ref hash);
        }

        internal override UInt32 VCERT_SignMem(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In] ref mem_blk_t data,
            [In, Out] ref mem_blk_t signIn,
            [In, Out] ref mem_blk_t signOut)
        {
            // signIn and signOut stay aliased to the caller's variables through this forwarding.
            return Impl.VCERT_SignMem(contextHandle, ref signParam, ref data, ref signIn, ref signOut);
        }

        internal override UInt32 VCERT_SignFile(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String signOut)
        {
            return Impl.VCERT_SignFile(contextHandle, ref signParam, data, signIn, signOut);
        }

        internal override UInt32 VCERT_VerifyMem(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In] ref mem_blk_t data,
            [In] ref mem_blk_t inSign,
            [In, Out] ref mem_blk_t output,
            [In, Out] ref verify_result_t verifyResult)
        {
            // verifyResult is forwarded by ref, so the caller's struct is the one native code
            // fills.
            return Impl.VCERT_VerifyMem(contextHandle, ref verifyParam, ref data, ref inSign, ref output, ref verifyResult);
        }

        internal override UInt32 VCERT_VerifyFile(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String signOut,
            [In, Out] ref verify_result_t verifyResult)
        {
            return Impl.VCERT_VerifyFile(contextHandle, ref verifyParam, data, signIn, signOut, ref verifyResult);
        }

        internal override UInt32 VCERT_SignedInfoMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t sign,
            [Out] out sign_info_result_t signInfo)
        {
            return Impl.VCERT_SignedInfoMem(contextHandle, ref sign, out signInfo);
        }

        internal override UInt32 VCERT_SignedInfoFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [Out] out sign_info_result_t signInfo)
        {
            return Impl.VCERT_SignedInfoFile(contextHandle, FileIn, out signInfo);
        }

        internal override UInt32 VCERT_EncryptedInfoMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encrypted,
            [Out] out encrypted_info_result_t encryptedInfo)
        {
            return Impl.VCERT_EncryptedInfoMem(contextHandle, ref encrypted, out encryptedInfo);
        }

        internal override UInt32 VCERT_EncryptedInfoFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [Out] out encrypted_info_result_t encryptedInfo)
        {
            return Impl.VCERT_EncryptedInfoFile(contextHandle, FileIn, out encryptedInfo);
        }

        /// <summary>
        /// The arrays are forwarded as references, so the elements copied back by the marshaller
        /// land in the caller's arrays.
        /// </summary>
        internal override UInt32 VCERT_ContainerEncryptedInfoMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encrypted,
            [In, Out] encrypted_info_result_t[] encryptedInfos,
            [In, Out] Int32[] status_values)
        {
            return Impl.VCERT_ContainerEncryptedInfoMem(contextHandle, ref encrypted, encryptedInfos, status_values);
        }

        internal override UInt32 VCERT_ContainerEncryptedInfoFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String encrypted,
            [In, Out] encrypted_info_result_t[] encryptedInfos,
            [In, Out] Int32[] status_values)
        {
            return Impl.VCERT_ContainerEncryptedInfoFile(contextHandle, encrypted, encryptedInfos, status_values);
        }

        internal override UInt32 VCERT_VerifyAndSignMem(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In] ref sign_param_t signParam,
            [In] ref mem_blk_t data,
            [In, Out] ref mem_blk_t inSign,
            [In, Out] ref mem_blk_t outSign,
            [In, Out] ref verify_result_t verifyResult)
        {
            return Impl.VCERT_VerifyAndSignMem(contextHandle, ref verifyParam, ref signParam, ref data, ref inSign, ref outSign, ref verifyResult);
        }

        internal override UInt32 VCERT_VerifyAndSignFile(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In] ref sign_param_t signParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String inSign,
            [In, MarshalAs(UnmanagedType.LPStr)] String outSign,
            [In, Out] ref verify_result_t verifyResult)
        {
            return Impl.VCERT_VerifyAndSignFile(contextHandle, ref verifyParam, ref signParam, data, inSign, outSign, ref verifyResult);
        }

        internal override UInt32 VCERT_EncryptMem(
            [In] IntPtr contextHandle,
            [In] ref encrypt_param_t encryptParam,
            [In] ref mem_blk_t data,
            [In, Out] ref mem_blk_t output)
        {
            return Impl.VCERT_EncryptMem(contextHandle, ref encryptParam, ref data, ref output);
        }

        internal override UInt32 VCERT_EncryptFile(
            [In] IntPtr contextHandle,
            [In] ref encrypt_param_t encryptParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileOut)
        {
            return Impl.VCERT_EncryptFile(contextHandle, ref encryptParam, FileIn, FileOut);
        }

        /// <summary>
        /// Both raw pointers pass through unchanged; this wrapper does not validate or allocate
        /// them.
        /// </summary>
        internal override UInt32 VCERT_ContainerEncryptMem(
            [In] IntPtr contextHandles,
            [In] ref encrypt_param_t encryptParam,
            [In] ref mem_blk_t data,
            [In, Out] ref mem_blk_t output,
            [In] IntPtr status_values)
        {
            return Impl.VCERT_ContainerEncryptMem(contextHandles, ref encryptParam, ref data, ref output, status_values);
        }

        /// <summary>
        /// decryptResult is forwarded as a raw pointer value, so its target memory stays the
        /// caller's.
        /// </summary>
        internal override UInt32 VCERT_DecryptMem(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In] ref mem_blk_t input,
            [In, Out] ref mem_blk_t output,
            [In] IntPtr decryptResult)
        {
            return Impl.VCERT_DecryptMem(contextHandle, ref decryptParam, ref input, ref output, decryptResult);
        }

        internal override UInt32 VCERT_DecryptFile(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileOut,
            [In] IntPtr decryptResult)
        {
            return Impl.VCERT_DecryptFile(contextHandle, ref decryptParam, FileIn, FileOut, decryptResult);
        }

        internal override UInt32 VCERT_ContainerDecryptMem(
            [In] IntPtr contextHandles,
            [In] ref decrypt_param_t decryptParam,
            [In] ref mem_blk_t input,
            [In, Out] ref mem_blk_t output,
            [In] IntPtr decryptResult,
            [In] IntPtr status_values)
        {
            return Impl.VCERT_ContainerDecryptMem(contextHandles, ref decryptParam, ref input, ref output, decryptResult, status_values);
        }

        internal override UInt32 VCERT_SignAndEncryptMem(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In] ref encrypt_param_t encryptParam,
            [In] ref mem_blk_t input,
            [In, Out] ref mem_blk_t output)
        {
            return Impl.VCERT_SignAndEncryptMem(contextHandle, ref signParam, ref encryptParam, ref input, ref output);
        }

        internal override UInt32 VCERT_SignAndEncryptFile(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In] ref encrypt_param_t encryptParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String input,
            [In, MarshalAs(UnmanagedType.LPStr)] String output)
        {
            return Impl.VCERT_SignAndEncryptFile(contextHandle, ref signParam, ref encryptParam, input, output);
        }

        internal override UInt32 VCERT_DecryptAndVerifyMem(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In] ref verify_param_t verifyParam,
            [In] ref mem_blk_t input,
            [In, Out] ref mem_blk_t output,
            [In] IntPtr decryptResult,
            [In, Out] ref verify_result_t verifyResult)
        {
            // Both result styles pass through: decryptResult as a pointer value, verifyResult by
            // ref.
            return Impl.VCERT_DecryptAndVerifyMem(contextHandle, ref decryptParam, ref verifyParam, ref input, ref output, decryptResult, ref verifyResult);
        }

        internal override UInt32 VCERT_DecryptAndVerifyFile(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In] ref verify_param_t verifyParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String input,
            [In, MarshalAs(UnmanagedType.LPStr)] String output,
            [In] IntPtr decryptResult,
            [In, Out] ref verify_result_t verifyResult)
        {
            return Impl.VCERT_DecryptAndVerifyFile(contextHandle, ref decryptParam, ref verifyParam, input, output, decryptResult, ref verifyResult);
        }

        internal override UInt32 VCERT_FindCert(
            [In] IntPtr contextHandle,
            [In] ref find_param_t findParam,
            [Out] out find_result_t findResult)
        {
            return Impl.VCERT_FindCert(contextHandle, ref findParam, out findResult);
        }

        internal override UInt32 VCERT_GenRandom(
            [In] IntPtr contextHandle,
            [In] Int32 len,
            [In, Out] ref mem_blk_t random)
        {
            return Impl.VCERT_GenRandom(contextHandle, len, ref random);
        }

        internal override UInt32 VCERT_AttachSignMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t data,
            [In] ref mem_blk_t sign,
            [In, Out] ref mem_blk_t output)
        {
            return Impl.VCERT_AttachSignMem(contextHandle, ref data, ref sign, ref output);
        }

        internal override UInt32 VCERT_AttachSignFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String sign,
            [In, MarshalAs(UnmanagedType.LPStr)] String output)
        {
            return Impl.VCERT_AttachSignFile(contextHandle, data, sign, output);
        }

        internal override UInt32 VCERT_DetachSignMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t input,
            [In, Out] ref mem_blk_t data,
            [In, Out] ref mem_blk_t sign)
        {
            return Impl.VCERT_DetachSignMem(contextHandle, ref input, ref data, ref sign);
        }

        internal override UInt32 VCERT_DetachSignFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String input,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String sign)
        {
            return Impl.VCERT_DetachSignFile(contextHandle, input, data, sign);
        }

        /// <summary>
        /// Returns Impl's signed Int32 result unchanged.
        /// </summary>
        internal override Int32 VCERT_Match(
            [In, MarshalAs(UnmanagedType.LPStr)] String template_string,
            [In, MarshalAs(UnmanagedType.LPStr)] String string2compare)
        {
            return Impl.VCERT_Match(template_string, string2compare);
        }

        internal override UInt32 VCERT_SignHashMem(
            [In] IntPtr contextHandle,
            [In] IntPtr mycert,
            [In] ref mem_blk_t hash,
            [In, Out] ref mem_blk_t sign)
        {
            return Impl.VCERT_SignHashMem(contextHandle, mycert, ref hash, ref sign);
        }

        internal override UInt32 VCERT_VerifyHashMem(
            [In] IntPtr contextHandle,
            [In] IntPtr mycert,
            [In] ref mem_blk_t sender,
            [In] ref mem_blk_t hash,
            [In] ref mem_blk_t sign)
        {
            return Impl.VCERT_VerifyHashMem(contextHandle, mycert, ref sender, ref hash, ref sign);
        }

        internal override UInt32 VCERT_VerifyCert(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t param,
            [In] ref mem_blk_t enccert,
            [Out] out certificate_t cert)
        {
            return Impl.VCERT_VerifyCert(contextHandle, ref param, ref enccert, out cert);
        }

        internal override UInt32 VCERT_VerifyCertificatePolicy(
            [In] IntPtr contextHandle,
            [In] ref verify_policy_param_t param,
            [In] ref mem_blk_t cert)
        {
            return Impl.VCERT_VerifyCertificatePolicy(contextHandle, ref param, ref cert);
        }

        internal override UInt32 VCERT_VerifyCrlPolicy(
            [In] IntPtr contextHandle,
            [In] ref verify_policy_param_t param,
            [In] ref mem_blk_t crl)
        {
            return Impl.VCERT_VerifyCrlPolicy(contextHandle, ref param, ref crl);
        }

        /// <summary>
        /// All three pointer-sized values pass through unchanged; the caller owns every buffer they
        /// reference.
        /// </summary>
        internal override IntPtr VCERT_EncodeMem(
            [In] IntPtr outbuf,
            [In] IntPtr inbuf,
            [In] IntPtr inbufsiz)
        {
            return Impl.VCERT_EncodeMem(outbuf, inbuf, inbufsiz);
        }

        internal override IntPtr VCERT_DecodeMem(
            [In] IntPtr outbuf,
            [In] IntPtr inbuf,
            [In] IntPtr inbufsiz)
        {
            return Impl.VCERT_DecodeMem(outbuf, inbuf, inbufsiz);
        }

        internal override UInt32 VCERT_ShowCertificate(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t cert)
        {
            return Impl.VCERT_ShowCertificate(contextHandle, ref cert);
        }

        internal override UInt32 VCERT_UpdateCRLs(
            [In] IntPtr contextHandle)
        {
            return Impl.VCERT_UpdateCRLs(contextHandle);
        }

        internal override UInt32 VCERT_CopyCert(
            [In] IntPtr contextHandle,
            [In] ref certificate_t in_cert,
            [Out] out certificate_tt out_cert)
        {
            // out_cert is forwarded as out, so its certificate_tt lands directly in the caller's
            // variable.
            return Impl.VCERT_CopyCert(contextHandle, ref in_cert, out out_cert);
        }

        internal override UInt32 VCERT_ParseCert(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encCert,
            [In] UInt32 info,
            [In] IntPtr cert)
        {
            // The raw cert pointer passes through; whatever memory it references is the caller's
            // to allocate and keep valid.
            return Impl.VCERT_ParseCert(contextHandle, ref encCert, info, cert);
        }

        internal override UInt32 VCERT_ParseCrl(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encCrl,
            [In] UInt32 info,
            [Out] out crl_t crl)
        {
            return Impl.VCERT_ParseCrl(contextHandle, ref encCrl, info, out crl);
        }
        
        internal override UInt32 VCERT_ParseAltnameEx(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encAltname,
            [Out] out altname_ex_t altname)
        {
            return Impl.VCERT_ParseAltnameEx(contextHandle, ref encAltname, out altname);
        }

        internal override UInt32 VCERT_ParseBasicConstraintsEx(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encBc,
            [Out] out basic_constraints_ex_t bc)
        {
            return Impl.VCERT_ParseBasicConstraintsEx(contextHandle, ref encBc, out bc);
        }

        internal override UInt32 VCERT_ImportMem(
            [In] IntPtr contextHandle,
            [In] ref import_param_t param,
            [In] ref mem_blk_t obj)
        {
            return Impl.VCERT_ImportMem(contextHandle, ref param, ref obj);
        }

        internal override UInt32 VCERT_ImportFile(
            [In] IntPtr contextHandle,
            [In] ref import_param_t param,
            [In, MarshalAs(UnmanagedType.LPStr)] String obj)
        {
            return Impl.VCERT_ImportFile(contextHandle, ref param, obj);
        }

        internal override UInt32 VCERT_ExportMem(
            [In] IntPtr contextHandle,
            [In] ref export_param_t param,
            [In, Out] ref mem_blk_t output)
        {
            return Impl.VCERT_ExportMem(contextHandle, ref param, ref output);
        }

        internal override UInt32 VCERT_ExportFile(
            [In] IntPtr contextHandle,
            [In] ref export_param_t param,
            [In, MarshalAs(UnmanagedType.LPStr)] String output)
        {
            return Impl.VCERT_ExportFile(contextHandle, ref param, output);
        }

        /// <summary>
        /// The void result means failures in native code are not visible here.
        /// </summary>
        internal override void VCERT_FreeMem(
            [In] IntPtr contextHandle,
            [In] IntPtr ptr)
        {
            Impl.VCERT_FreeMem(contextHandle, ptr);
        }

        /// <summary>
        /// The MarshalAs on str is metadata only; the Impl declaration governs the conversion, and
        /// the raw IntPtr result is returned.
        /// </summary>
        internal override IntPtr VCERT_GetErrorText(
            [In] UInt32 err,
            [MarshalAs(UnmanagedType.LPStr), In, Out] StringBuilder str,
            [In] IntPtr len)
        {
            return Impl.VCERT_GetErrorText(err, str, len);
        }

        internal override uint VCERT_GetErrorLineEx(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t error,
            [In] ref mem_blk_t file,
            [In, Out] ref UInt32 line,
            [In] ref mem_blk_t data)
        {
            // line is forwarded by ref, so the caller's counter holds the value native code
            // leaves.
            return Impl.VCERT_GetErrorLineEx(contextHandle, ref error, ref file, ref line, ref data);
        }

        internal override void VCERT_FreeCert(
            [In] IntPtr contextHandle,
            [In] IntPtr cert)
        {
            Impl.VCERT_FreeCert(contextHandle, cert);
        }

        internal override void VCERT_FreeCrl(
            [In] IntPtr contextHandle,
            [In] ref crl_t cert)
        {
            // crl_t is forwarded by ref, so native code sees the caller's own struct.
            Impl.VCERT_FreeCrl(contextHandle, ref cert);
        }

        internal override void VCERT_FreeAltnameEx(
            [In] IntPtr contextHandle,
            [In] ref altname_ex_t altname)
        {
            Impl.VCERT_FreeAltnameEx(contextHandle, ref altname);
        }

        internal override void VCERT_FreeVerifyResult(
            [In] IntPtr contextHandle,
            [In] ref verify_result_t result)
        {
            Impl.VCERT_FreeVerifyResult(contextHandle, ref result);
        }

        internal override void VCERT_FreeSignedInfoResult(
            [In] IntPtr contextHandle,
            [In] ref sign_info_result_t result)
        {
            Impl.VCERT_FreeSignedInfoResult(contextHandle, ref result);
        }

        internal override void VCERT_FreeEncryptedInfoResult(
            [In] IntPtr contextHandle,
            [In] ref encrypted_info_result_t result)
        {
            Impl.VCERT_FreeEncryptedInfoResult(contextHandle, ref result);
        }

        internal override void VCERT_FreeDecryptResult(
            [In] IntPtr contextHandle,
            [In] IntPtr result)
        {
            Impl.VCERT_FreeDecryptResult(contextHandle, result);
        }

        internal override void VCERT_FreeFindResult(
            [In] IntPtr contextHandle,
            [In] ref find_result_t result)
        {
            Impl.VCERT_FreeFindResult(contextHandle, ref result);
        }

        internal override UInt32 VCERT_Ctrl(
            [In] IntPtr contextHandle,
            [In] Int32 cmd,
            [In, Out] ref mem_blk_t data)
        {
            return Impl.VCERT_Ctrl(contextHandle, cmd, ref data);
        }

        internal override UInt32 VCERT_Authorize(
            [In] IntPtr contextHandle,
            [In] IntPtr mycert,
            [In] Int32 func,
            [In, Out] ref mem_blk_t data)
        {
            return Impl.VCERT_Authorize(contextHandle, mycert, func, ref data);
        }

        internal override UInt32 VCERT_TspSignResponse(
            [In] IntPtr contextHandle,
            [In] ref tsp_response_param_t responsePara,
            [In] ref mem_blk_t request,
            [In, Out] ref mem_blk_t response)
        {
            return Impl.VCERT_TspSignResponse(contextHandle, ref responsePara, ref request, ref response);
        }

        internal override UInt32 VCERT_OcspSignResponse(
            [In] IntPtr contextHandle,
            [In] ref ocsp_response_param_t responsePara,
            [In] ref mem_blk_t request,
            [In, Out] ref mem_blk_t response)
        {
            return Impl.VCERT_OcspSignResponse(contextHandle, ref responsePara, ref request, ref response);
        }

        /// <summary>
        /// hStr is forwarded as out, so the caller's variable receives the value that starts the
        /// sign chain.
        /// </summary>
        internal override UInt32 VCERT_StrSignInitMem(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In] ref mem_blk_t signIn,
            [Out] out IntPtr hStr)
        {
            return Impl.VCERT_StrSignInitMem(contextHandle, ref signParam, ref signIn, out hStr);
        }

        /// <summary>
        /// hStr is forwarded by ref, so a value native code writes back replaces the caller's
        /// variable.
        /// </summary>
        internal override UInt32 VCERT_StrSignUpdateMem(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In, Out] ref IntPtr hStr,
            [In] ref mem_blk_t data)
        {
            return Impl.VCERT_StrSignUpdateMem(contextHandle, ref signParam, ref hStr, ref data);
        }

        internal override UInt32 VCERT_StrSignFinalMem(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In, Out] ref IntPtr hStr,
            [In, Out] ref mem_blk_t sign_out)
        {
            // Final step of the sign chain; hStr and sign_out both stay aliased to the caller.
            return Impl.VCERT_StrSignFinalMem(contextHandle, ref signParam, ref hStr, ref sign_out);
        }

        internal override UInt32 VCERT_StrSignFile(
            [In] IntPtr contextHandle,
            [In] ref sign_param_t signParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String signOut)
        {
            return Impl.VCERT_StrSignFile(contextHandle, ref signParam, data, signIn, signOut);
        }

        internal override UInt32 VCERT_StrVerifyInitMem(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In] ref mem_blk_t signIn,
            [Out] out IntPtr hStr)
        {
            // Starts the verify chain; hStr lands in the caller's variable.
            return Impl.VCERT_StrVerifyInitMem(contextHandle, ref verifyParam, ref signIn, out hStr);
        }

        internal override UInt32 VCERT_StrVerifyUpdateMem(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In, Out] ref IntPtr hStr,
            [In] ref mem_blk_t data)
        {
            return Impl.VCERT_StrVerifyUpdateMem(contextHandle, ref verifyParam, ref hStr, ref data);
        }

        /// <summary>
        /// hStr, sign_out and verifyResult are all forwarded by ref, so each reflects the native
        /// state after the call.
        /// </summary>
        internal override UInt32 VCERT_StrVerifyFinalMem(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In, Out] ref IntPtr hStr,
            [In, Out] ref mem_blk_t sign_out,
            [In, Out] ref verify_result_t verifyResult)
        {
            return Impl.VCERT_StrVerifyFinalMem(contextHandle, ref verifyParam, ref hStr, ref sign_out, ref verifyResult);
        }

        internal override UInt32 VCERT_StrVerifyFile(
            [In] IntPtr contextHandle,
            [In] ref verify_param_t verifyParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String data,
            [In, MarshalAs(UnmanagedType.LPStr)] String signIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String signOut,
            [In, Out] ref verify_result_t verifyResult)
        {
            return Impl.VCERT_StrVerifyFile(contextHandle, ref verifyParam, data, signIn, signOut, ref verifyResult);
        }

        /// <summary>
        /// Starts the encrypt chain with no data; only hStr is written.
        /// </summary>
        internal override UInt32 VCERT_StrEncryptInitMem(
            [In] IntPtr contextHandle,
            [In] ref encrypt_param_t encryptParam,
            [Out] out IntPtr hStr)
        {
            return Impl.VCERT_StrEncryptInitMem(contextHandle, ref encryptParam, out hStr);
        }

        /// <summary>
        /// data_out is forwarded by ref, so each update's output reaches the caller's block.
        /// </summary>
        internal override UInt32 VCERT_StrEncryptUpdateMem(
            [In] IntPtr contextHandle,
            [In] ref encrypt_param_t encryptParam,
            [In, Out] ref IntPtr hStr,
            [In] ref mem_blk_t data_in,
            [In, Out] ref mem_blk_t data_out)
        {
            return Impl.VCERT_StrEncryptUpdateMem(contextHandle, ref encryptParam, ref hStr, ref data_in, ref data_out);
        }

        internal override UInt32 VCERT_StrEncryptFinalMem(
            [In] IntPtr contextHandle,
            [In] ref encrypt_param_t encryptParam,
            [In, Out] ref IntPtr hStr,
            [In, Out] ref mem_blk_t data_out)
        {
            return Impl.VCERT_StrEncryptFinalMem(contextHandle, ref encryptParam, ref hStr, ref data_out);
        }

        internal override UInt32 VCERT_StrEncryptFile(
            [In] IntPtr contextHandle,
            [In] ref encrypt_param_t encryptParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileOut)
        {
            return Impl.VCERT_StrEncryptFile(contextHandle, ref encryptParam, FileIn, FileOut);
        }

        /// <summary>
        /// data_in, bytes_left and hStr all alias the caller's variables through this call.
        /// </summary>
        internal override UInt32 VCERT_StrDecryptInitMem(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In, Out] ref mem_blk_t data_in,
            [In, Out] ref UInt32 bytes_left,
            [Out] out IntPtr hStr)
        {
            return Impl.VCERT_StrDecryptInitMem(contextHandle, ref decryptParam, ref data_in, ref bytes_left, out hStr);
        }

        /// <summary>
        /// bytes_left is forwarded by ref, so its value carries into the caller's next update call.
        /// </summary>
        internal override UInt32 VCERT_StrDecryptUpdateMem(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In, Out] ref IntPtr hStr,
            [In] ref mem_blk_t data_in,
            [In, Out] ref UInt32 bytes_left,
            [In, Out] ref mem_blk_t data_out)
        {
            return Impl.VCERT_StrDecryptUpdateMem(contextHandle, ref decryptParam, ref hStr, ref data_in, ref bytes_left, ref data_out);
        }

        /// <summary>
        /// decryptResult is forwarded as a pointer value; only the memory it references can change.
        /// </summary>
        internal override UInt32 VCERT_StrDecryptFinalMem(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In, Out] ref IntPtr hStr,
            [In, Out] IntPtr decryptResult)
        {
            return Impl.VCERT_StrDecryptFinalMem(contextHandle, ref decryptParam, ref hStr, decryptResult);
        }

        /// <summary>
        /// The [Out] IntPtr is forwarded by value, so the caller's pointer variable does not
        /// change.
        /// </summary>
        internal override UInt32 VCERT_StrDecryptFile(
            [In] IntPtr contextHandle,
            [In] ref decrypt_param_t decryptParam,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileOut,
            [Out] IntPtr decryptResult)
        {
            return Impl.VCERT_StrDecryptFile(contextHandle, ref decryptParam, FileIn, FileOut, decryptResult);
        }

        internal override UInt32 VCERT_StrEncryptedInfoMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t encrypted,
            [Out] out encrypted_info_result_t encryptedInfo)
        {
            return Impl.VCERT_StrEncryptedInfoMem(contextHandle, ref encrypted, out encryptedInfo);
        }

        internal override UInt32 VCERT_StrEncryptedInfoFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String FileIn,
            [Out] out encrypted_info_result_t encryptedInfo)
        {
            return Impl.VCERT_StrEncryptedInfoFile(contextHandle, FileIn, out encryptedInfo);
        }

        /// <summary>
        /// info passes through as a raw pointer, so the target memory belongs to the caller.
        /// </summary>
        internal override UInt32 VCERT_GetPkcs7InfoMem(
            [In] IntPtr contextHandle,
            [In] ref mem_blk_t pkcs7,
            [In, Out] IntPtr info)
        {
            return Impl.VCERT_GetPkcs7InfoMem(contextHandle, ref pkcs7, info);
        }

        internal override UInt32 VCERT_GetPkcs7InfoFile(
            [In] IntPtr contextHandle,
            [In, MarshalAs(UnmanagedType.LPStr)] String pkcs7,
            [In, Out] IntPtr info)
        {
            return Impl.VCERT_GetPkcs7InfoFile(contextHandle, pkcs7, info);
        }

        /// <summary>
        /// Returns void; the raw info pointer is passed through unchanged.
        /// </summary>
        internal override void VCERT_FreePkcs7Info(
            [In] IntPtr contextHandle,
            [In] IntPtr info)
        {
            Impl.VCERT_FreePkcs7Info(contextHandle, info);
        }
    }
}
