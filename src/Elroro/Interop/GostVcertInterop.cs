/*
 * Routes every operation of the VcertInterop base class to a native library, through the private
 * nested Impl class of extern declarations. Each override passes its arguments unchanged to the
 * Impl method of the same name and returns what it returns, so no state is kept and nothing is
 * checked or converted here. The IntPtr written by VCERT_InitMinimal, VCERT_Initialize or
 * VCERT_InitializeEx is the handle that most other entry points take as their first argument. The
 * Str*Mem entry points also share a second handle, hStr: an Init call writes it, and the Update
 * and Final calls take it by reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CYRIBEX.Crypto.Elroro.Interop {
	/// <summary>
	/// Holds no fields, and every member is a single forwarding call. A change to a native
	/// signature therefore has to be made in three places that must stay in step: the Impl
	/// declaration, the matching override here, and the abstract member in the base class it
	/// overrides.
	/// </summary>
	internal class GostVcertInterop : VcertInterop {

		#region P/Invoke
		/// <summary>
		/// The file name used by every DllImport in Impl. The runtime binds each entry point lazily
		/// on its first call, not when the class loads. A missing library therefore shows up at
		/// that call as DllNotFoundException, and a missing export shows up as
		/// EntryPointNotFoundException.
		/// </summary>
		private const String DllName = "zpki1.dll";
		private const String LowLevelDllName = "zpki.dll";


		/// <summary>
		/// Keeps the extern declarations private, so other code reaches the native side only
		/// through the overrides below. Every declaration uses CharSet.Ansi, so each String is
		/// converted to single-byte text in the system code page. Characters outside that code page
		/// may not survive the conversion. Every declaration also uses StdCall, so on 32-bit x86
		/// the callee clears its own arguments off the stack.
		/// </summary>
		private static class Impl {


			/// <summary>
			/// This declaration and the five after it set ExactSpelling to false. With CharSet.Ansi
			/// the runtime then also looks for the export with an A suffix when the plain name is
			/// absent. The declarations from VCERT_InitMinimal on require the exact export name.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_AddCertificate(IntPtr handle, [In]ref add_param_t pAddPara, [In] ref mem_blk_t cert);

			/// <summary>
			/// Same shape as VCERT_AddCertificate: one add_param_t and one mem_blk_t, each passed
			/// by reference so the native side receives a pointer to a copy. The [In] attribute
			/// stops the marshaller from copying either struct back, so the caller's values stay as
			/// they were.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_AddCRL(IntPtr handle, [In] ref add_param_t pAddPara, [In]ref mem_blk_t cert);

			/// <summary>
			/// [Out] means nothing is sent in the buffer. The marshaller allocates native memory
			/// from the StringBuilder's capacity and copies back only what the native side writes.
			/// Because len travels separately, the StringBuilder needs a capacity of at least len
			/// characters, or the native side is told the buffer is larger than it is.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_QueryRegistryProfile(IntPtr handle, [Out][MarshalAs(UnmanagedType.LPStr)]StringBuilder str, UInt32 len, UInt32 index);

			/// <summary>
			/// psePAth carries no MarshalAs attribute, but under CharSet.Ansi a String still
			/// defaults to an ANSI character pointer. Both strings therefore reach native code in
			/// the same form, and each copy lasts only for the call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_CreateRegistryProfile(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] String profile, string psePAth, Int32 flags);

			/// <summary>
			/// The two [In] arrays are copied into native memory for the call and are not copied
			/// back. ncerts and ncrl travel separately from their arrays, so each count must not
			/// exceed the length of its array. The two ref strings are marshalled in both
			/// directions: if the native side replaces either pointer, the caller gets a new
			/// managed string built from it.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_CreateCertificateStore(IntPtr contextHandle, [In] mem_blk_t[] certs, UInt32 ncerts, [In]  mem_blk_t[] crls, UInt32 ncrl, [MarshalAs(UnmanagedType.LPStr)] ref String psestore, [MarshalAs(UnmanagedType.LPStr)] ref String localstore, Int32 flags);

			/// <summary>
			/// reqtmpl is only read. xmlreq is an out parameter, so no value from the caller is
			/// sent and the struct holds only what the native side writes into it.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_CreateXmlRequest(IntPtr contextHandle, Int32 flags, [In]  ref certificate_t reqtmpl, out mem_blk_t xmlreq);


		

			/// <summary>
			/// Takes no input at all and writes the context handle through an out parameter.
			/// Together with VCERT_Initialize and VCERT_InitializeEx, it is one of the three calls
			/// shown that produce a handle rather than consume one.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_InitMinimal(out IntPtr contextHandle);

			/// <summary>
			/// The ANSI copy of profile is released as soon as the call returns, so it is valid
			/// only while the call runs. flag passes through as a raw UInt32, and nothing here
			/// checks or names its bits.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_Initialize([MarshalAs(UnmanagedType.LPStr)] String profile, UInt32 flag, out IntPtr contextHandle);

			/// <summary>
			/// auth goes by reference but is marked [In], so nothing the native side writes into
			/// the struct comes back to the caller.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SetAuthData(IntPtr contextHandle, [In]  ref mem_blk_t auth);

			/// <summary>
			/// Unlike the other two initializers, this one takes prov by value and param by
			/// reference. Only the context handle is returned, besides the UInt32 result.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_InitializeEx(crypt_prov_t prov, [In] ref local_param_t param, out IntPtr contextHandle);

			/// <summary>
			/// Takes the handle by value, so the caller's IntPtr variable still holds its old value
			/// after the call. Nothing in this file clears it.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_Uninitialize(IntPtr contextHandle);

			/// <summary>
			/// Returns the new handle directly rather than a UInt32 code. The returned IntPtr is
			/// therefore the only thing the caller learns from this call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern IntPtr VCERT_DuplicateContext(IntPtr contextHandle);

			#region Cryptographics operations

			/// <summary>
			/// Shows a pattern that runs through Impl: [In] ref parameters carry input only, and
			/// plain ref mem_blk_t parameters are copied in and back out. That copy back lets the
			/// native side write its result into the caller's struct, here through hash.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_HashMem(IntPtr contextHandle, [In] ref mem_blk_t data, ref mem_blk_t hash);

			/// <summary>
			/// Where VCERT_HashMem takes a mem_blk_t, this takes a String, marshalled as an ANSI
			/// pointer that lives only for the call. The other File variants follow the same
			/// pairing with their Mem counterparts.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_HashFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String data, ref mem_blk_t hash);

			/// <summary>
			/// signIn is sent alongside data as [In] input. Only signOut is copied back, so the
			/// result arrives there.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignMem(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref mem_blk_t data, [In] ref mem_blk_t signIn, ref mem_blk_t signOut);

			/// <summary>
			/// All three String arguments are converted and released separately on each call. No
			/// buffer comes back, only the UInt32 result.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignFile(IntPtr contextHandle, [In] ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut);

			/// <summary>
			/// Two results come back: output through the plain ref mem_blk_t and verifyResult
			/// through the plain ref verify_result_t. VCERT_FreeVerifyResult takes that same struct
			/// type.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref mem_blk_t data, [In] ref mem_blk_t inSign, ref mem_blk_t output, ref verify_result_t verifyResult);

			/// <summary>
			/// Same results as VCERT_VerifyMem, but the three inputs are Strings. Only verifyResult
			/// is copied back into the caller's struct.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyFile(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut, ref verify_result_t verifyResult);

			/// <summary>
			/// signInfo is an out parameter, so it is filled only from what the native side writes.
			/// VCERT_FreeSignedInfoResult later takes the same struct type by [In] ref.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t sign, out sign_info_result_t signInfo);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String FileIn, out sign_info_result_t signInfo);

			/// <summary>
			/// encryptedInfo is filled only by the native side. The matching release entry point,
			/// VCERT_FreeEncryptedInfoResult, takes the same encrypted_info_result_t type.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_EncryptedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t encrypted, out encrypted_info_result_t encryptedInfo);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_EncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String FileIn, out encrypted_info_result_t encryptedInfo);

			/// <summary>
			/// Both arrays are [In, Out]: their contents are sent, and whatever the native side
			/// writes is copied back into the same managed arrays after the call. No length travels
			/// with either array, so the native side receives only the two pointers.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ContainerEncryptedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t encrypted, [In, Out] encrypted_info_result_t[] encryptedInfos, [In, Out] int[] status_values);

			/// <summary>
			/// Same array handling as VCERT_ContainerEncryptedInfoMem. The input is an ANSI String
			/// instead of a mem_blk_t.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ContainerEncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String encrypted, [In, Out] encrypted_info_result_t[] encryptedInfos, [In, Out] int[] status_values);

			/// <summary>
			/// Carries both a verify_param_t and a sign_param_t in one call. outSign and
			/// verifyResult are plain ref, so both are copied back to the caller.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyAndSignMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref sign_param_t signParam, [In] ref mem_blk_t data, [In] ref mem_blk_t inSign, ref mem_blk_t outSign, ref verify_result_t verifyResult);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyAndSignFile(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String inSign, [MarshalAs(UnmanagedType.LPStr)]String outSign, ref verify_result_t verifyResult);

			/// <summary>
			/// data is sent only, and output is copied back. encryptParam is [In], so changes the
			/// native side makes to it are not seen by the caller.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_EncryptMem(IntPtr contextHandle, [In]  ref encrypt_param_t encryptParam, [In] ref mem_blk_t data, ref mem_blk_t output);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_EncryptFile(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut);

			/// <summary>
			/// Here status_values is a raw IntPtr rather than an int[] as in the info calls. The
			/// marshaller does no copying for it, so allocating that block, keeping it valid
			/// through the call and reading it afterwards are all up to the caller.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ContainerEncryptMem(IntPtr contextHandles, [In] ref encrypt_param_t encryptParam, [In] ref mem_blk_t data, ref mem_blk_t output, IntPtr status_values);

			/// <summary>
			/// decryptResult is a raw pointer and is passed through untouched.
			/// VCERT_FreeDecryptResult likewise takes an IntPtr, so the memory it points to is
			/// managed entirely by the caller and the native side.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_DecryptMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [In] ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_DecryptFile(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut, IntPtr decryptResult);

			/// <summary>
			/// Combines the raw-pointer handling of VCERT_DecryptMem and VCERT_ContainerEncryptMem.
			/// Both decryptResult and status_values are unmanaged blocks the caller supplies.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ContainerDecryptMem(IntPtr contextHandles, [In] ref decrypt_param_t decryptParam, [In] ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult, IntPtr status_values);

			/// <summary>
			/// Takes both a sign_param_t and an encrypt_param_t in one call. input is sent only,
			/// and the result is copied back through output.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignAndEncryptMem(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref encrypt_param_t encryptParam, [In] ref mem_blk_t input, ref mem_blk_t output);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignAndEncryptFile(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)]String input, [MarshalAs(UnmanagedType.LPStr)]String output);

			/// <summary>
			/// Mixes two styles: decryptResult is a raw pointer the caller manages, while
			/// verifyResult is a struct the marshaller copies in and back.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_DecryptAndVerifyMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [In] ref verify_param_t verifyParam, [In] ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult, ref verify_result_t verifyResult);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_DecryptAndVerifyFile(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [In] ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)]String input, [MarshalAs(UnmanagedType.LPStr)]String output, IntPtr decryptResult, ref verify_result_t verifyResult);

			/// <summary>
			/// findResult is written only by the native side. VCERT_FreeFindResult takes the same
			/// find_result_t type by [In] ref.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_FindCert(IntPtr contextHandle, [In] ref find_param_t findParam, out find_result_t findResult);

			/// <summary>
			/// len is a signed Int32 and is passed on as is. Nothing here rejects a negative or
			/// zero value.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_GenRandom(IntPtr contextHandle, Int32 len, ref mem_blk_t random);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_AttachSignMem(IntPtr contextHandle, [In] ref mem_blk_t data, [In] ref mem_blk_t sign, ref mem_blk_t output);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_AttachSignFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String sign, [MarshalAs(UnmanagedType.LPStr)]String output);

			/// <summary>
			/// One input produces two outputs: data and sign are both plain ref, so each is copied
			/// back to the caller.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_DetachSignMem(IntPtr contextHandle, [In] ref mem_blk_t input, ref mem_blk_t data, ref mem_blk_t sign);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_DetachSignFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String input, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String sign);

			/// <summary>
			/// Needs no context handle and returns a signed Int32 rather than a UInt32 code. Both
			/// strings are ANSI copies that are valid only for the call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern Int32 VCERT_Match([MarshalAs(UnmanagedType.LPStr)]String template_string, [MarshalAs(UnmanagedType.LPStr)]String string2compare);

			// signing hash
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_SignHashMem(IntPtr contextHandle, IntPtr mycert, [In] ref mem_blk_t hash, ref mem_blk_t sign);

			/// <summary>
			/// mycert is a raw IntPtr, while sender, hash and sign are all [In] ref. Nothing comes
			/// back except the UInt32 result.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyHashMem(IntPtr contextHandle, IntPtr mycert, [In] ref mem_blk_t sender, [In] ref mem_blk_t hash, [In] ref mem_blk_t sign);
			#endregion

			#region Certificate operations
			/// <summary>
			/// enccert is read only. cert is an out certificate_t, filled only by the native side.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyCert(IntPtr contextHandle, [In] ref verify_param_t param, [In] ref mem_blk_t enccert, out certificate_t cert);

			/// <summary>
			/// Both arguments are [In], so this call reports through its UInt32 result alone.
			/// VCERT_VerifyCrlPolicy below has the same shape for a CRL buffer.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyCertificatePolicy(IntPtr contextHandle, [In] ref verify_policy_param_t param, [In] ref mem_blk_t cert);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_VerifyCrlPolicy(IntPtr contextHandle, [In] ref verify_policy_param_t param, [In] ref mem_blk_t crl);


			//base 64 functions
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern IntPtr VCERT_EncodeMem(IntPtr outbuf, IntPtr inbuf, IntPtr inbufsiz);

			/// <summary>
			/// Like VCERT_EncodeMem above, this takes raw pointers for both buffers and an IntPtr
			/// for the input size, so the size is pointer-width. Both buffers must already live in
			/// unmanaged or pinned memory. Neither call takes a context handle.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern IntPtr VCERT_DecodeMem(IntPtr outbuf, IntPtr inbuf, IntPtr inbufsiz);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ShowCertificate(IntPtr contextHandle, [In] ref mem_blk_t cert);

			/// <summary>
			/// Takes only the context handle. Any result is reported through the UInt32 code alone.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_UpdateCRLs(IntPtr contextHandle);

			/// <summary>
			/// Reads a certificate_t and writes a certificate_tt, which is a different struct type.
			/// The result therefore cannot be passed where a certificate_t is expected.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_CopyCert(IntPtr contextHandle, [In] ref certificate_t in_cert, out certificate_tt out_cert);

			/// <summary>
			/// Unlike VCERT_ParseCrl, which writes an out crl_t, this writes through a
			/// caller-supplied pointer, cert. VCERT_FreeCert takes an IntPtr in the same way. info
			/// is passed as is.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ParseCert(IntPtr contextHandle, [In] ref mem_blk_t encCert, UInt32 info, IntPtr cert);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ParseCrl(IntPtr contextHandle, [In] ref mem_blk_t encCrl, UInt32 info, out crl_t crl);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ParseAltnameEx(IntPtr contextHandle, [In] ref mem_blk_t encAltname, out altname_ex_t altname);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ParseBasicConstraintsEx(IntPtr contextHandle, [In] ref mem_blk_t encBc, out basic_constraints_ex_t bc);

			/// <summary>
			/// Both param and obj are [In] ref, so the import reports back only through its UInt32
			/// result. The File variant swaps obj for an ANSI String.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ImportMem(IntPtr contextHandle, [In] ref import_param_t param, [In] ref mem_blk_t obj);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ImportFile(IntPtr contextHandle, [In] ref import_param_t param, [MarshalAs(UnmanagedType.LPStr)]String obj);

			/// <summary>
			/// param is sent only, and output is copied back to the caller as plain ref.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ExportMem(IntPtr contextHandle, [In] ref export_param_t param, ref mem_blk_t output);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_ExportFile(IntPtr contextHandle, [In] ref export_param_t param, [MarshalAs(UnmanagedType.LPStr)]String output);
			#endregion

			#region Free memory methods
			/// <summary>
			/// Returns void, so there is no code to check after releasing ptr.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeMem(IntPtr contextHandle, IntPtr ptr);

			/// <summary>
			/// Needs no context handle. len is an IntPtr and therefore pointer-sized. The
			/// StringBuilder needs at least that much capacity, because the native side writes into
			/// the buffer the marshaller sizes from it.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal extern static IntPtr VCERT_GetErrorText(UInt32 err, [Out][MarshalAs(UnmanagedType.LPStr)]StringBuilder str, IntPtr len);


			/// <summary>
			/// line is ref UInt32 and error, file and data are plain ref mem_blk_t, so the native
			/// side can fill all four.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_GetErrorLineEx(IntPtr contextHandle, ref mem_blk_t error, ref mem_blk_t file, ref UInt32 line, ref mem_blk_t data);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeCert(IntPtr contextHandle, IntPtr cert);

			/// <summary>
			/// [In] ref copies the struct to native memory and does not copy it back. The caller's
			/// crl_t therefore keeps its old field values after the call, and nothing here clears
			/// them.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeCrl(IntPtr contextHandle, [In] ref crl_t cert);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeAltnameEx(IntPtr contextHandle, [In] ref altname_ex_t altname);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeVerifyResult(IntPtr contextHandle, [In] ref verify_result_t result);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeSignedInfoResult(IntPtr contextHandle, [In] ref sign_info_result_t result);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeEncryptedInfoResult(IntPtr contextHandle, [In] ref encrypted_info_result_t result);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeDecryptResult(IntPtr contextHandle, IntPtr result);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreeFindResult(IntPtr contextHandle, [In] ref find_result_t result);

			#endregion

			/// <summary>
			/// cmd is a raw Int32 command value passed through unchecked. data is plain ref, so it
			/// is both sent and copied back.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_Ctrl(IntPtr contextHandle, Int32 cmd, ref mem_blk_t data);

			/// <summary>
			/// mycert is a raw pointer and func a plain int. data travels in both directions.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_Authorize(IntPtr contextHandle, IntPtr mycert, int func, ref mem_blk_t data);

			/// <summary>
			/// responsePara has no [In], so the marshaller copies it back as well as in, alongside
			/// request and response. VCERT_OcspSignResponse below has the same shape with an
			/// ocsp_response_param_t.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_TspSignResponse(IntPtr contextHandle, ref tsp_response_param_t responsePara, ref mem_blk_t request, ref mem_blk_t response);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_OcspSignResponse(IntPtr contextHandle, ref ocsp_response_param_t responsePara, ref mem_blk_t request, ref mem_blk_t response);


			// stream processing
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrSignInitMem(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref mem_blk_t signIn, out IntPtr hStr);

			/// <summary>
			/// hStr is ref here and in the Final call, so the native side may replace the stream
			/// handle on any Update or Final call. The caller has to keep passing the same variable
			/// so that each call sees the latest value.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrSignUpdateMem(IntPtr contextHandle, [In] ref sign_param_t signParam, ref IntPtr hStr, [In] ref mem_blk_t data);

			/// <summary>
			/// Finishes the stream opened by VCERT_StrSignInitMem. The result is copied back
			/// through sign_out, and hStr may come back changed.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrSignFinalMem(IntPtr contextHandle, [In] ref sign_param_t signParam, ref IntPtr hStr, ref mem_blk_t sign_out);

			/// <summary>
			/// Unlike the Init, Update and Final calls, this variant takes three ANSI Strings and
			/// uses no hStr.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrSignFile(IntPtr contextHandle, [In] ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut);

			/// <summary>
			/// Opens a verification stream. signIn is sent up front, and the new stream handle is
			/// written through hStr.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrVerifyInitMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref mem_blk_t signIn, out IntPtr hStr);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrVerifyUpdateMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, ref IntPtr hStr, [In]  ref mem_blk_t data);

			/// <summary>
			/// sign_out is [In] ref, so only verifyResult and hStr are copied back from this call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrVerifyFinalMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, ref IntPtr hStr, [In] ref mem_blk_t sign_out, ref verify_result_t verifyResult);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrVerifyFile(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut, ref verify_result_t verifyResult);

			/// <summary>
			/// Opens an encryption stream from encryptParam alone. No data is sent until the Update
			/// call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrEncryptInitMem(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, out IntPtr hStr);

			/// <summary>
			/// Each Update call sends data_in and copies data_out back. hStr goes by reference, so
			/// any new handle value reaches the caller.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrEncryptUpdateMem(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, ref IntPtr hStr, [In] ref mem_blk_t data_in, ref mem_blk_t data_out);

			/// <summary>
			/// Takes no input buffer, only data_out, so any output still pending is collected
			/// through this last call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrEncryptFinalMem(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, ref IntPtr hStr, ref mem_blk_t data_out);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrEncryptFile(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut);

			/// <summary>
			/// bytes_left is [In, Out]: the caller's value is sent and whatever the native side
			/// writes is copied back into the same variable. Unlike the other Init calls, this one
			/// also sends a first data_in block.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrDecryptInitMem(IntPtr contextHandle, [In]  ref decrypt_param_t decryptParam, [In] ref mem_blk_t data_in, [In,Out] ref UInt32 bytes_left, out IntPtr hStr);

			/// <summary>
			/// Takes the same bytes_left in-and-out counter as the Init call, plus data_in and
			/// data_out. The caller should pass the value returned by the previous call.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrDecryptUpdateMem(IntPtr contextHandle, [In]  ref decrypt_param_t decryptParam, ref IntPtr hStr, [In] ref mem_blk_t data_in, [In,Out] ref UInt32 bytes_left,ref mem_blk_t data_out);

			/// <summary>
			/// decryptResult is a raw pointer, as in VCERT_DecryptMem. hStr is the only marshalled
			/// value that may change.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrDecryptFinalMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, ref IntPtr hStr, IntPtr decryptResult);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrDecryptFile(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut, IntPtr decryptResult);

			/// <summary>
			/// Same result type as VCERT_EncryptedInfoMem, written only by the native side through
			/// out.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrEncryptedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t encrypted, out encrypted_info_result_t encryptedInfo);

			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_StrEncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String FileIn, out encrypted_info_result_t encryptedInfo);

			// PKCS7 functions
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_GetPkcs7InfoMem(IntPtr contextHandle, [In] ref mem_blk_t pkcs7, IntPtr info);

			/// <summary>
			/// info is a raw pointer in both Pkcs7 info calls, so the caller supplies and later
			/// hands the same block to VCERT_FreePkcs7Info.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern UInt32 VCERT_GetPkcs7InfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String pkcs7, IntPtr info);

			/// <summary>
			/// Takes the same IntPtr that the info calls filled. It returns void, so there is no
			/// result to check.
			/// </summary>
			[DllImport(DllName, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
			internal static extern void VCERT_FreePkcs7Info(IntPtr contextHandle, IntPtr info);
		}
			#endregion

		#region Native code library override

		/// <summary>
		/// The overrides below add nothing to the call. Whether each argument is copied in, copied
		/// back or converted is decided by the matching declaration in Impl.
		/// </summary>
		internal override UInt32 VCERT_QueryRegistryProfile(IntPtr handle, StringBuilder str, UInt32 len, UInt32 index)
		{
			return Impl.VCERT_QueryRegistryProfile(handle, str, len, index);
		}

		internal override UInt32 VCERT_CreateRegistryProfile(IntPtr handle, string profile, string psePath, Int32 flags)
		{
			return Impl.VCERT_CreateRegistryProfile(handle, profile, psePath, flags);
		}


		/// <summary>
		/// [In] on a ref parameter of a managed method does not change this call. The caller's
		/// structs are passed on by reference, and the [In] that stops the copy back is the one on
		/// the Impl declaration.
		/// </summary>
		internal override UInt32 VCERT_AddCertificate(IntPtr handle, [In] ref add_param_t pAddPara, [In] ref mem_blk_t cert)
		{
			return Impl.VCERT_AddCertificate(handle, ref pAddPara, ref cert);
		}

		internal override UInt32 VCERT_AddCRL(IntPtr handle, [In] ref add_param_t pAddPara, [In] ref mem_blk_t cert)
		{
			return Impl.VCERT_AddCRL(handle, ref pAddPara, ref cert);
		}

		/// <summary>
		/// Arrays and counts are passed through as given, so this override does no check that
		/// ncerts or ncrl fit their arrays.
		/// </summary>
		internal override UInt32 VCERT_CreateCertificateStore(IntPtr handle, [In] mem_blk_t[] certs, UInt32 ncerts, [In]  mem_blk_t[] crls, UInt32 ncrl, ref String psestore, ref String localstore, Int32 flags)
		{
			return Impl.VCERT_CreateCertificateStore(handle,certs,ncerts,crls,ncrl,ref psestore,ref localstore,flags);
		}

		internal override UInt32 VCERT_CreateXmlRequest(IntPtr handle, Int32 flags, [In]  ref certificate_t reqtmpl, out mem_blk_t xmlreq)
		{
			return Impl.VCERT_CreateXmlRequest(handle,flags,ref reqtmpl,out xmlreq);
		}




		internal override UInt32 VCERT_InitMinimal(out IntPtr contextHandle)
		{
			return Impl.VCERT_InitMinimal(out contextHandle);
		}

		/// <summary>
		/// MarshalAs on a managed override has no effect. The ANSI conversion of profile happens
		/// only at the Impl declaration it forwards to.
		/// </summary>
		internal override UInt32 VCERT_Initialize([MarshalAs(UnmanagedType.LPStr)] String profile, UInt32 flag, out IntPtr contextHandle)
		{
			return Impl.VCERT_Initialize(profile, flag, out contextHandle);
		}

		internal override UInt32 VCERT_SetAuthData(IntPtr contextHandle, [In]  ref mem_blk_t auth)
		{
			return Impl.VCERT_SetAuthData(contextHandle, ref auth);
		}

		internal override UInt32 VCERT_InitializeEx(crypt_prov_t prov, [In] ref local_param_t param, out IntPtr contextHandle)
		{
			return Impl.VCERT_InitializeEx(prov, ref param, out contextHandle);
		}

		internal override UInt32 VCERT_Uninitialize(IntPtr contextHandle)
		{
			return Impl.VCERT_Uninitialize(contextHandle);
		}

		internal override IntPtr VCERT_DuplicateContext(IntPtr contextHandle)
		{
			return Impl.VCERT_DuplicateContext(contextHandle);
		}

		internal override UInt32 VCERT_HashMem(IntPtr contextHandle, [In] ref mem_blk_t data, ref mem_blk_t hash)
		{
			return Impl.VCERT_HashMem(contextHandle, ref data, ref hash);
		}

		internal override UInt32 VCERT_HashFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String data, ref mem_blk_t hash)
		{
			return Impl.VCERT_HashFile(contextHandle, data, ref hash);
		}

		internal override UInt32 VCERT_SignMem(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref mem_blk_t data, [In] ref mem_blk_t signIn, ref mem_blk_t signOut)
		{
			return Impl.VCERT_SignMem(contextHandle, ref signParam, ref data, ref signIn, ref signOut);
		}

		internal override UInt32 VCERT_SignFile(IntPtr contextHandle, [In] ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut)
		{
			return Impl.VCERT_SignFile(contextHandle, ref signParam, data, signIn, signOut);
		}

		internal override UInt32 VCERT_VerifyMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref mem_blk_t data, [In] ref mem_blk_t inSign, ref mem_blk_t output, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_VerifyMem(contextHandle, ref verifyParam, ref data, ref inSign, ref output, ref verifyResult);
		}

		internal override UInt32 VCERT_VerifyFile(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_VerifyFile(contextHandle, ref verifyParam, data, signIn, signOut, ref verifyResult);
		}

		internal override UInt32 VCERT_SignedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t sign, out sign_info_result_t signInfo)
		{
			return Impl.VCERT_SignedInfoMem(contextHandle, ref sign, out signInfo);
		}

		internal override UInt32 VCERT_SignedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String FileIn, out sign_info_result_t signInfo)
		{
			return Impl.VCERT_SignedInfoFile(contextHandle, FileIn, out signInfo);
		}

		internal override UInt32 VCERT_EncryptedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t encrypted, out encrypted_info_result_t encryptedInfo)
		{
			return Impl.VCERT_EncryptedInfoMem(contextHandle, ref encrypted, out encryptedInfo);
		}

		internal override UInt32 VCERT_EncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String FileIn, out encrypted_info_result_t encryptedInfo)
		{
			return Impl.VCERT_EncryptedInfoFile(contextHandle, FileIn, out encryptedInfo);
		}

		/// <summary>
		/// The override's arrays carry no [In, Out]. Copying back into them still happens, because
		/// the attributes on the Impl declaration govern the native call.
		/// </summary>
		internal override UInt32 VCERT_ContainerEncryptedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t encrypted, encrypted_info_result_t[] encryptedInfos, int[] status_values)
		{
			return Impl.VCERT_ContainerEncryptedInfoMem(contextHandle,ref encrypted,encryptedInfos,status_values);
		}

		internal override UInt32 VCERT_ContainerEncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)] String encrypted, encrypted_info_result_t[] encryptedInfos, int[] status_values)
		{
			return Impl.VCERT_ContainerEncryptedInfoFile(contextHandle, encrypted, encryptedInfos, status_values);
		}

		internal override UInt32 VCERT_VerifyAndSignMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref sign_param_t signParam, [In] ref mem_blk_t data, [In] ref mem_blk_t inSign, ref mem_blk_t outSign, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_VerifyAndSignMem(contextHandle, ref verifyParam, ref signParam, ref data, ref inSign, ref outSign, ref verifyResult);
		}

		internal override UInt32 VCERT_VerifyAndSignFile(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String inSign, [MarshalAs(UnmanagedType.LPStr)]String outSign, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_VerifyAndSignFile(contextHandle, ref verifyParam, ref signParam, data, inSign, outSign, ref verifyResult);
		}

		internal override UInt32 VCERT_EncryptMem(IntPtr contextHandle, [In]  ref encrypt_param_t encryptParam, [In] ref mem_blk_t data, ref mem_blk_t output)
		{
			return Impl.VCERT_EncryptMem(contextHandle, ref encryptParam, ref data, ref output);
		}

		internal override UInt32 VCERT_EncryptFile(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut)
		{
			return Impl.VCERT_EncryptFile(contextHandle, ref encryptParam, FileIn, FileOut);
		}
		/// <summary>
		/// status_values is forwarded as the same raw pointer, so whatever unmanaged block the
		/// caller passed goes to native code unchanged.
		/// </summary>
		internal override UInt32 VCERT_ContainerEncryptMem(IntPtr contextHandles, [In] ref encrypt_param_t encryptParam, [In] ref mem_blk_t data, ref mem_blk_t output,IntPtr status_values)
		{
			return Impl.VCERT_ContainerEncryptMem(contextHandles,ref encryptParam,ref data, ref output,status_values);
		}

		internal override UInt32 VCERT_DecryptMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [In] ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult)
		{
			return Impl.VCERT_DecryptMem(contextHandle, ref decryptParam, ref input, ref output, decryptResult);
		}

		internal override UInt32 VCERT_DecryptFile(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut, IntPtr decryptResult)
		{
			return Impl.VCERT_DecryptFile(contextHandle, ref decryptParam, FileIn, FileOut, decryptResult);
		}

		internal override UInt32 VCERT_ContainerDecryptMem(IntPtr contextHandles, [In] ref decrypt_param_t decryptParam, [In] ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult, IntPtr status_values)
		{
			return Impl.VCERT_ContainerDecryptMem(contextHandles, ref decryptParam, ref input, ref output, decryptResult,status_values);
		}

		internal override UInt32 VCERT_SignAndEncryptMem(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref encrypt_param_t encryptParam, [In] ref mem_blk_t input, ref mem_blk_t output)
		{
			return Impl.VCERT_SignAndEncryptMem(contextHandle, ref signParam, ref encryptParam, ref input, ref output);
		}

		internal override UInt32 VCERT_SignAndEncryptFile(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)]String input, [MarshalAs(UnmanagedType.LPStr)]String output)
		{
			return Impl.VCERT_SignAndEncryptFile(contextHandle, ref signParam, ref encryptParam, input, output);
		}

		internal override UInt32 VCERT_DecryptAndVerifyMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [In] ref verify_param_t verifyParam, [In] ref mem_blk_t input, ref mem_blk_t output, IntPtr decryptResult, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_DecryptAndVerifyMem(contextHandle, ref decryptParam, ref verifyParam, ref input, ref output, decryptResult, ref verifyResult);
		}

		internal override UInt32 VCERT_DecryptAndVerifyFile(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, [In] ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)]String input, [MarshalAs(UnmanagedType.LPStr)]String output, IntPtr decryptResult, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_DecryptAndVerifyFile(contextHandle, ref decryptParam, ref verifyParam, input, output, decryptResult, ref verifyResult);
		}


		internal override UInt32 VCERT_FindCert(IntPtr contextHandle, [In] ref find_param_t findParam, out find_result_t findResult)
		{
			return Impl.VCERT_FindCert(contextHandle, ref findParam, out findResult);
		}

		internal override UInt32 VCERT_GenRandom(IntPtr contextHandle, Int32 len, ref mem_blk_t random)
		{
			return Impl.VCERT_GenRandom(contextHandle, len, ref random);
		}

		internal override UInt32 VCERT_AttachSignMem(IntPtr contextHandle, [In] ref mem_blk_t data, [In] ref mem_blk_t sign, ref mem_blk_t output)
		{
			return Impl.VCERT_AttachSignMem(contextHandle, ref data, ref sign, ref output);
		}

		internal override UInt32 VCERT_AttachSignFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String sign, [MarshalAs(UnmanagedType.LPStr)]String output)
		{
			return Impl.VCERT_AttachSignFile(contextHandle, data, sign, output);
		}

		internal override UInt32 VCERT_DetachSignMem(IntPtr contextHandle, [In] ref mem_blk_t input, ref mem_blk_t data, ref mem_blk_t sign)
		{
			return Impl.VCERT_DetachSignMem(contextHandle, ref input, ref data, ref sign);
		}

		internal override UInt32 VCERT_DetachSignFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String input, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String sign)
		{
			return Impl.VCERT_DetachSignFile(contextHandle, input, data, sign);
		}

		/// <summary>
		/// Needs no context handle or instance state, even though it is an instance override. The
		/// Int32 result comes straight back.
		/// </summary>
		internal override Int32 VCERT_Match([MarshalAs(UnmanagedType.LPStr)]String template_string, [MarshalAs(UnmanagedType.LPStr)]String string2compare)
		{
			return Impl.VCERT_Match(template_string, string2compare);
		}

		internal override UInt32 VCERT_SignHashMem(IntPtr contextHandle, IntPtr mycert, [In] ref mem_blk_t hash, ref mem_blk_t sign)
		{
			return Impl.VCERT_SignHashMem(contextHandle, mycert, ref hash,ref sign);
		}

		internal override UInt32 VCERT_VerifyHashMem(IntPtr contextHandle, IntPtr mycert, [In] ref mem_blk_t sender, [In] ref mem_blk_t hash, [In] ref mem_blk_t sign)
		{
			return Impl.VCERT_VerifyHashMem(contextHandle, mycert, ref sender, ref hash, ref sign);
		}

		#endregion

		#region Certificate interop override

		internal override UInt32 VCERT_VerifyCert(IntPtr contextHandle, [In] ref verify_param_t param, [In] ref mem_blk_t enccert, out certificate_t cert)
		{
			return Impl.VCERT_VerifyCert(contextHandle, ref param, ref enccert, out cert);
		}

		internal override UInt32 VCERT_VerifyCertificatePolicy(IntPtr contextHandle, [In] ref verify_policy_param_t param, [In] ref mem_blk_t cert)
		{
			return Impl.VCERT_VerifyCertificatePolicy(contextHandle, ref param, ref cert);
		}

		internal override UInt32 VCERT_VerifyCrlPolicy(IntPtr contextHandle, [In] ref verify_policy_param_t param, [In] ref mem_blk_t crl)
		{
			return Impl.VCERT_VerifyCrlPolicy(contextHandle, ref param, ref crl);
		}

		internal override IntPtr VCERT_EncodeMem(IntPtr outbuf, IntPtr inbuf, IntPtr inbufsiz)
		{
			return Impl.VCERT_EncodeMem(outbuf, inbuf, inbufsiz);
		}

		internal override IntPtr VCERT_DecodeMem(IntPtr outbuf, IntPtr inbuf, IntPtr inbufsiz)
		{
			return Impl.VCERT_DecodeMem(outbuf, inbuf, inbufsiz);
		}

		internal override UInt32 VCERT_ShowCertificate(IntPtr contextHandle, [In]  ref mem_blk_t cert)
		{
			return Impl.VCERT_ShowCertificate(contextHandle, ref cert);
		}

		internal override UInt32 VCERT_UpdateCRLs(IntPtr contextHandle)
		{
			return Impl.VCERT_UpdateCRLs(contextHandle);
		}

		/// <summary>
		/// out_cert is assigned by the Impl call before this method returns, which satisfies C#'s
		/// definite-assignment rule for out parameters.
		/// </summary>
		internal override UInt32 VCERT_CopyCert(IntPtr contextHandle, [In] ref certificate_t in_cert, out certificate_tt out_cert){
			return Impl.VCERT_CopyCert(contextHandle,ref in_cert, out out_cert);
		}

		internal override UInt32 VCERT_ParseCert(IntPtr contextHandle, [In] ref mem_blk_t encCert, UInt32 info, IntPtr cert)
		{
			return Impl.VCERT_ParseCert(contextHandle, ref encCert, info, cert);
		}

		internal override UInt32 VCERT_ParseCrl(IntPtr contextHandle, [In] ref mem_blk_t encCrl, UInt32 info, out crl_t crl)
		{
			return Impl.VCERT_ParseCrl(contextHandle, ref encCrl, info, out crl);
		}

		internal override UInt32 VCERT_ParseAltnameEx(IntPtr contextHandle, [In] ref mem_blk_t encAltname, out altname_ex_t altname)
		{
			return Impl.VCERT_ParseAltnameEx(contextHandle, ref encAltname, out altname);
		}

		internal override UInt32 VCERT_ParseBasicConstraintsEx(IntPtr contextHandle, [In] ref mem_blk_t encBc, out basic_constraints_ex_t bc)
		{
			return Impl.VCERT_ParseBasicConstraintsEx(contextHandle, ref encBc, out bc);
		}

		internal override UInt32 VCERT_ImportMem(IntPtr contextHandle, [In] ref import_param_t param, [In] ref mem_blk_t obj)
		{
			return Impl.VCERT_ImportMem(contextHandle, ref param, ref obj);
		}

		internal override UInt32 VCERT_ImportFile(IntPtr contextHandle, [In] ref import_param_t param, [MarshalAs(UnmanagedType.LPStr)]String obj)
		{
			return Impl.VCERT_ImportFile(contextHandle, ref param, obj);
		}

		internal override UInt32 VCERT_ExportMem(IntPtr contextHandle, [In] ref export_param_t param, ref mem_blk_t output)
		{
			return Impl.VCERT_ExportMem(contextHandle, ref param, ref output);
		}

		internal override UInt32 VCERT_ExportFile(IntPtr contextHandle, [In] ref export_param_t param, [MarshalAs(UnmanagedType.LPStr)]String output)
		{
			return Impl.VCERT_ExportFile(contextHandle, ref param, output);
		}

		#endregion

		#region Free memory methods

		/// <summary>
		/// Returns nothing, so a caller cannot detect from here whether ptr was accepted.
		/// </summary>
		internal override void VCERT_FreeMem(IntPtr contextHandle, IntPtr ptr)
		{
			Impl.VCERT_FreeMem(contextHandle, ptr);
		}

		internal override IntPtr VCERT_GetErrorText(UInt32 err, [Out][MarshalAs(UnmanagedType.LPStr)]StringBuilder str, IntPtr len)
		{
			return Impl.VCERT_GetErrorText(err, str, len);
		}



		internal override UInt32 VCERT_GetErrorLineEx(IntPtr contextHandle, ref mem_blk_t error, ref mem_blk_t file, ref UInt32 line, ref mem_blk_t data)
		{
			return Impl.VCERT_GetErrorLineEx(contextHandle, ref error, ref file, ref line, ref data);
		}

		internal override void VCERT_FreeCert(IntPtr contextHandle, IntPtr cert)
		{
			Impl.VCERT_FreeCert(contextHandle, cert);
		}

		internal override void VCERT_FreeCrl(IntPtr contextHandle, [In] ref crl_t cert)
		{
			Impl.VCERT_FreeCrl(contextHandle, ref cert);
		}

		internal override void VCERT_FreeAltnameEx(IntPtr contextHandle, [In]  ref altname_ex_t altname)
		{
			Impl.VCERT_FreeAltnameEx(contextHandle, ref altname);
		}

		internal override void VCERT_FreeVerifyResult(IntPtr contextHandle, [In] ref verify_result_t result)
		{
			Impl.VCERT_FreeVerifyResult(contextHandle, ref result);
		}

		internal override void VCERT_FreeSignedInfoResult(IntPtr contextHandle, [In] ref sign_info_result_t result)
		{
			Impl.VCERT_FreeSignedInfoResult(contextHandle, ref result);
		}

		internal override void VCERT_FreeEncryptedInfoResult(IntPtr contextHandle, [In] ref encrypted_info_result_t result)
		{
			Impl.VCERT_FreeEncryptedInfoResult(contextHandle, ref result);
		}

		internal override void VCERT_FreeDecryptResult(IntPtr contextHandle, IntPtr result)
		{
			Impl.VCERT_FreeDecryptResult(contextHandle, result);
		}

		internal override void VCERT_FreeFindResult(IntPtr contextHandle, [In]  ref find_result_t result)
		{
			Impl.VCERT_FreeFindResult(contextHandle, ref result);
		}
		#endregion

		internal override UInt32 VCERT_Ctrl(IntPtr contextHandle, Int32 cmd, ref mem_blk_t data)
		{
			return Impl.VCERT_Ctrl(contextHandle, cmd, ref data);
		}


		internal override UInt32 VCERT_Authorize(IntPtr contextHandle, IntPtr mycert, int func, ref mem_blk_t data)
		{
			return Impl.VCERT_Authorize(contextHandle, mycert, func, ref data);
		}

		internal override UInt32 VCERT_TspSignResponse(IntPtr contextHandle, ref tsp_response_param_t responsePara, ref mem_blk_t request, ref mem_blk_t response)
		{
			return Impl.VCERT_TspSignResponse(contextHandle, ref responsePara, ref request, ref response);
		}

		internal override uint VCERT_OcspSignResponse(IntPtr contextHandle, ref ocsp_response_param_t responsePara, ref mem_blk_t request, ref mem_blk_t response)
		{
			return Impl.VCERT_OcspSignResponse(contextHandle, ref responsePara, ref request, ref response);
		}

		// stream processing
		internal override UInt32 VCERT_StrSignInitMem(IntPtr contextHandle, [In] ref sign_param_t signParam, [In] ref mem_blk_t signIn, out IntPtr hStr)
		{
			// hStr is an out parameter and is assigned by the native call. The caller's earlier
			// value of hStr is not sent.
			return Impl.VCERT_StrSignInitMem(contextHandle,ref signParam,ref signIn,out hStr);
		}

		internal override UInt32 VCERT_StrSignUpdateMem(IntPtr contextHandle, [In] ref sign_param_t signParam, ref IntPtr hStr, [In] ref mem_blk_t data)
		{
			return Impl.VCERT_StrSignUpdateMem(contextHandle, ref signParam, ref hStr, ref data);
		}

		internal override UInt32 VCERT_StrSignFinalMem(IntPtr contextHandle, [In] ref sign_param_t signParam, ref IntPtr hStr, ref mem_blk_t sign_out)
		{
			return Impl.VCERT_StrSignFinalMem(contextHandle, ref signParam, ref hStr, ref sign_out);
		}

		internal override UInt32 VCERT_StrSignFile(IntPtr contextHandle, [In] ref sign_param_t signParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut)
		{
			return Impl.VCERT_StrSignFile(contextHandle, ref signParam, data, signIn, signOut);
		}

		internal override UInt32 VCERT_StrVerifyInitMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [In] ref mem_blk_t signIn, out IntPtr hStr)
		{
			return Impl.VCERT_StrVerifyInitMem(contextHandle,ref verifyParam, ref signIn, out hStr);
		}

		internal override UInt32 VCERT_StrVerifyUpdateMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, ref IntPtr hStr, [In]  ref mem_blk_t data)
		{
			return Impl.VCERT_StrVerifyUpdateMem(contextHandle, ref verifyParam, ref hStr, ref data);
		}

		internal override UInt32 VCERT_StrVerifyFinalMem(IntPtr contextHandle, [In] ref verify_param_t verifyParam, ref IntPtr hStr, [In] ref mem_blk_t sign_out, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_StrVerifyFinalMem(contextHandle, ref verifyParam, ref hStr, ref sign_out,ref verifyResult);
		}

		internal override UInt32 VCERT_StrVerifyFile(IntPtr contextHandle, [In] ref verify_param_t verifyParam, [MarshalAs(UnmanagedType.LPStr)]String data, [MarshalAs(UnmanagedType.LPStr)]String signIn, [MarshalAs(UnmanagedType.LPStr)]String signOut, ref verify_result_t verifyResult)
		{
			return Impl.VCERT_StrVerifyFile(contextHandle,ref verifyParam,data,signIn,signOut, ref verifyResult);
		}

		internal override UInt32 VCERT_StrEncryptInitMem(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, out IntPtr hStr)
		{
			return Impl.VCERT_StrEncryptInitMem(contextHandle,ref encryptParam,out hStr);
		}

		internal override UInt32 VCERT_StrEncryptUpdateMem(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, ref IntPtr hStr, [In] ref mem_blk_t data_in, ref mem_blk_t data_out)
		{
			return Impl.VCERT_StrEncryptUpdateMem(contextHandle,ref encryptParam,ref hStr,ref data_in, ref data_out);
		}

		internal override UInt32 VCERT_StrEncryptFinalMem(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, ref IntPtr hStr, ref mem_blk_t data_out)
		{
			return Impl.VCERT_StrEncryptFinalMem(contextHandle, ref encryptParam, ref hStr, ref data_out);
		}

		internal override UInt32 VCERT_StrEncryptFile(IntPtr contextHandle, [In] ref encrypt_param_t encryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut)
		{
			return Impl.VCERT_StrEncryptFile(contextHandle, ref encryptParam, FileIn, FileOut);
		}

		/// <summary>
		/// bytes_left has no [In, Out] on this override, but it is a ref parameter. The value the
		/// native side writes back through the Impl declaration still reaches the caller's
		/// variable.
		/// </summary>
		internal override UInt32 VCERT_StrDecryptInitMem(IntPtr contextHandle, [In]  ref decrypt_param_t decryptParam, [In] ref mem_blk_t data_in, ref UInt32 bytes_left, out IntPtr hStr)
		{
			 return Impl.VCERT_StrDecryptInitMem(contextHandle, ref decryptParam, ref data_in, ref bytes_left, out hStr);
		}

		internal override UInt32 VCERT_StrDecryptUpdateMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, ref IntPtr hStr, [In] ref mem_blk_t data_in, ref UInt32 bytes_left,ref mem_blk_t data_out){

			// Forwards hStr and bytes_left by reference, so any update the native side makes to
			// either is visible to the caller after this returns.
			return Impl.VCERT_StrDecryptUpdateMem(contextHandle, ref decryptParam, ref hStr, ref data_in,ref bytes_left,ref data_out);
		}

		internal override UInt32 VCERT_StrDecryptFinalMem(IntPtr contextHandle, [In] ref decrypt_param_t decryptParam, ref IntPtr hStr, IntPtr decryptResult){
			return Impl.VCERT_StrDecryptFinalMem(contextHandle, ref decryptParam, ref hStr,decryptResult);
		}

		internal override UInt32 VCERT_StrDecryptFile(IntPtr contextHandle, [In]  ref decrypt_param_t decryptParam, [MarshalAs(UnmanagedType.LPStr)]String FileIn, [MarshalAs(UnmanagedType.LPStr)]String FileOut, IntPtr decryptResult) {
			return Impl.VCERT_StrDecryptFile(contextHandle, ref decryptParam, FileIn, FileOut, decryptResult);
		}

		internal override UInt32 VCERT_StrEncryptedInfoMem(IntPtr contextHandle, [In] ref mem_blk_t encrypted, out encrypted_info_result_t encryptedInfo){
			return Impl.VCERT_StrEncryptedInfoMem(contextHandle,ref encrypted,out encryptedInfo);
		}

		internal override UInt32 VCERT_StrEncryptedInfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String FileIn, out encrypted_info_result_t encryptedInfo){
			return Impl.VCERT_StrEncryptedInfoFile(contextHandle,FileIn,out encryptedInfo);
		}

		// PKCS7 functions
		internal override UInt32 VCERT_GetPkcs7InfoMem(IntPtr contextHandle, [In] ref mem_blk_t pkcs7, IntPtr info)
		{
			return Impl.VCERT_GetPkcs7InfoMem(contextHandle, ref pkcs7, info);
		}

		internal override UInt32 VCERT_GetPkcs7InfoFile(IntPtr contextHandle, [MarshalAs(UnmanagedType.LPStr)]String pkcs7, IntPtr info)
		{
			return Impl.VCERT_GetPkcs7InfoFile(contextHandle, pkcs7, info);
		}

		internal override void VCERT_FreePkcs7Info(IntPtr contextHandle, IntPtr info)
		{
			// Forwards info unchanged. It is the release entry point paired with the two
			// VCERT_GetPkcs7Info overrides above.
			Impl.VCERT_FreePkcs7Info(contextHandle, info);
		}
	}
}
