/*
 * Wraps a native certificate toolkit, reached through a VcertInterop implementation chosen per
 * PkiType, and exposes certificate lookup, import, signing, verification, encryption, decryption
 * and profile management as managed methods. A Pki instance holds the interop object and the
 * native handle returned by one of the Initialize overloads, passes that handle to each toolkit
 * call, and gives it back to VCERT_Uninitialize in Dispose. Managed inputs reach native code as
 * mem_blk_t blocks that either pin the caller's array or point at HGlobal copies, and disposable
 * structs release them after the call. Blocks the toolkit fills are copied into managed arrays and
 * then returned through VCERT_FreeMem. Non-zero result codes pass through ThrowIfFailed, which
 * turns them into PkiException carrying the error text and, when a handle exists, line, file and
 * extra details.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
    public sealed class Pki : IDisposable
    {
        /// <summary>
        /// Caches the PkiType values whose native side passed the probe in GetSupportedTypes. The
        /// probe runs once, on the first read of SupportedTypes or IsSupported, and every later
        /// caller shares the same array, so a library that appears after that first read is not
        /// picked up in this process.
        /// </summary>
        private readonly static Lazy<PkiType[]> SupportedPkiTypesLazy;
        /// <summary>
        /// Cached result of CheckIsElroroUpToDate. That check reads SupportedTypes, so evaluating
        /// it the first time also runs the supported-type probe.
        /// </summary>
        private readonly static Lazy<bool> IsElroroUpToDateLazy;

        static Pki()
        {
            // ThrowIfFailed decodes the toolkit's error details as Windows-1251.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Both values are built through Lazy factories rather than in the type initializer, so
            // no interop object is created when the type initializes. ToArray makes the deferred
            // iterator run to completion exactly once, inside the factory.
            SupportedPkiTypesLazy = new Lazy<PkiType[]>(() => GetSupportedTypes().ToArray());
            IsElroroUpToDateLazy = new Lazy<bool>(CheckIsElroroUpToDate);
        }

        /// <summary>
        /// Yields each PkiType enum value whose interop can resolve an entry point and also
        /// complete a minimal init and uninitialize round trip. A type is dropped without an error
        /// when any step throws, whether that is a PkiException from ThrowIfFailed or a load or
        /// entry-point failure inside the interop. Values arrive in the order Enum.GetValues
        /// returns them.
        /// </summary>
        private static IEnumerable<PkiType> GetSupportedTypes()
        {
            foreach (PkiType type in Enum.GetValues(typeof(PkiType)).OfType<PkiType>())
            {
                VcertInterop interop = null;
                var handle = IntPtr.Zero;
                try
                {
                    //Check if interop function can be resolved
                    interop = CreateInterop(type);
                    interop.VCERT_GetErrorText(0, new StringBuilder(), IntPtr.Zero);

                    //Testing real functions
                    ThrowIfFailed(interop, interop.VCERT_InitMinimal(out handle), "VCERT_InitMinimal");
                    ThrowIfFailed(interop, interop.VCERT_Uninitialize(handle), "VCERT_Uninitialize");
                    interop = null;
                }
                catch (Exception)
                {
                    continue;
                }
                // The yield sits outside the try because C# forbids yield return inside a try
                // block that has a catch clause. Reaching this line means every probe step above
                // succeeded.
                yield return type;
            }
        }

        /// <summary>
        /// Linear search of the cached array, so the first call may also pay for the native probe.
        /// </summary>
        public static bool IsSupported(PkiType type)
        {
            return SupportedTypes.Contains(type);
        }

        public static PkiType[] SupportedTypes
        {
            get
            {
                return SupportedPkiTypesLazy.Value;
            }
        }
        #region [ctor(s), dispose]

        /// <summary>
        /// Takes an already initialized handle together with the interop that produced it. Dispose
        /// later passes this handle back to the same interop's VCERT_Uninitialize.
        /// </summary>
        private Pki(VcertInterop interop, IntPtr handle)
        {
            this.interop = interop;
            this.handle = handle;
        }

        /// <summary>
        /// Initializes object working with registry profile. Profile must be created first.
        /// </summary>
        /// <param name="profile">Registry profile name</param>
        /// <returns>Returns new PKI object</returns>
        public static Pki Initialize(PkiType type, string profile = "", PkiInitializeFlags flags = PkiInitializeFlags.NoFlag)
        {
            var interop = CreateInterop(type);
            IntPtr handle;
            // A null or empty profile name is replaced by "My", so Initialize(type) opens that
            // registry profile. No handle exists yet, so errors use the handle-less ThrowIfFailed
            // overload and the exception carries only the toolkit's error text.
            ThrowIfFailed(interop, interop.VCERT_Initialize(string.IsNullOrEmpty(profile) ? "My" : profile, (uint)flags, out handle), "VCERT_Initialize");
            return new Pki(interop, handle);
        }

        /// <summary>
        /// Initalizes object working with minimal profile. No registry access occured.
        /// </summary>
        /// <param name="type">Pki type -> @see PkiType</param>
        /// <param name="pse">PKI elements - certificates, keys, etc for init with</param>
        /// <param name="localstore">Local store initial data</param>
        /// <param name="ldap">LDAP</param>
        /// <param name="flags">Initialization flags</param>
        /// <returns></returns>
        public static Pki Initialize(PkiType type,
            string pse, string localstore, string ldap,
            PkiInitializeFlags flags)
        {
            var interop = CreateInterop(type);
            // size carries the marshalled size of local_param_t, computed with Marshal.SizeOf so
            // it matches the layout the interop declares for this structure. flags, pse,
            // localstore and ldap are copied in as given.
            var param = new VcertInterop.local_param_t
            {
                size = (IntPtr)Marshal.SizeOf(typeof(VcertInterop.local_param_t)),
                flag = (uint)flags,
                pse = pse,
                localstore = localstore,
                ldap = ldap,
            };
            IntPtr handle;
            // The local-provider variant takes the parameter block by reference. As in the
            // registry overload, a failure here reports only error text because the handle is not
            // valid yet.
            ThrowIfFailed(interop, interop.VCERT_InitializeEx(VcertInterop.crypt_prov_t.CRYPT_LOCAL, ref param, out handle), "VCERT_InitializeEx");
            return new Pki(interop, handle);
        }

        /// <summary>
        /// A second call returns at once. isDisposed is set only after VCERT_Uninitialize reports
        /// success, so if ThrowIfFailed throws, the object stays undisposed and a later Dispose
        /// calls Uninitialize again.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            ThrowIfFailed(interop.VCERT_Uninitialize(handle), "VCERT_Uninitialize");
            isDisposed = true;
        }

        #endregion

        /// <summary>
        /// The instance form passes this object's handle, so failures of calls made through an
        /// initialized Pki carry line, file and info details from VCERT_GetErrorLineEx.
        /// </summary>
        private void ThrowIfFailed(uint errorCode, string function)
        {
            ThrowIfFailed(interop, handle, errorCode, function);
        }

        /// <summary>
        /// The static form is for calls made before a handle exists. The zero handle it passes
        /// makes the core overload skip the detailed error lookup.
        /// </summary>
        private static void ThrowIfFailed(VcertInterop interop, uint errorCode, string function)
        {
            ThrowIfFailed(interop, IntPtr.Zero, errorCode, function);
        }

        /// <summary>
        /// Throws PKI Exception for non-zero result
        /// </summary>
        /// <param name="errorCode">Error code to check</param>
        /// <param name="function">Function name</param>
        private static void ThrowIfFailed(VcertInterop interop,IntPtr handle, uint errorCode, string function)
        {
            // Zero is the success code. Any other value, including informational or warning codes
            // the caller has not already handled itself, ends in a PkiException.
            if (errorCode == 0)
            {
                return;
            }
            // The buffer's capacity and maximum capacity are both 1024, and that capacity is
            // passed as the buffer length, so the native error text is bounded by this fixed size.
            var errorText = new StringBuilder(1024, 1024);
            interop.VCERT_GetErrorText(errorCode, errorText, (IntPtr)errorText.Capacity);
            // The raw code is cast directly to PkiErrorCode, so a value the enum does not name
            // still reaches PkiException as a number.
            var code = (PkiErrorCode)errorCode;
            string message;
            string errorLine = null, errorFile = null, info = null;
            if (handle == IntPtr.Zero)
            {
                message = BuildString(errorText.ToString());
            }
            else
            {
                // VCERT_GetErrorLineEx fills these three blocks with toolkit-allocated memory.
                // Each is copied out, decoded as Windows-1251, and joined with the error text by
                // BuildString.
                var err_line = new VcertInterop.mem_blk_t();
                var err_file = new VcertInterop.mem_blk_t();
                var err_info = new VcertInterop.mem_blk_t();
                uint last_error = 0;
                try
                {
                    interop.VCERT_GetErrorLineEx(handle, ref err_line, ref err_file, ref last_error, ref err_info);
                    var rusWin1251 = Encoding.GetEncoding(1251);
                    errorLine = rusWin1251.GetString(CopyFromUnmanagedMemory(ref err_line));
                    errorFile = rusWin1251.GetString(CopyFromUnmanagedMemory(ref err_file));
                    info = rusWin1251.GetString(CopyFromUnmanagedMemory(ref err_info));
                    message = BuildString(errorText.ToString(), errorLine, errorFile, info);
                }
                finally
                {
                    // These releases sit in finally so the toolkit memory is returned even when
                    // decoding throws. ReleaseVCertMemory skips any block the toolkit left without
                    // data.
                    ReleaseVCertMemory(interop, handle, ref err_line);
                    ReleaseVCertMemory(interop, handle, ref err_file);
                    ReleaseVCertMemory(interop, handle, ref err_info);
                }
            }
            // errorLine, errorFile and info stay null on the handle-less path. Only a failure
            // reported with a handle fills those parts of the exception.
            throw new PkiException(code, message, errorLine, errorFile, info, function);
        }

        /// <summary>
        /// Joins non-empty trimmed parts line by line
        /// </summary>
        internal static string BuildString(params string[] parts)
        {
            var builder = new StringBuilder(1024);
            foreach (var part in parts)
            {
                // Whitespace is trimmed and embedded NUL characters are removed before the
                // emptiness test, so a part holding only spaces is skipped. Each part must be
                // non-null because Trim is called on it directly.
                var text = part.Trim().Replace("\0", "");
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                // A line break goes only between kept parts. For ("error", "", " at x ") the
                // result is "error", a newline, then "at x", with no leading or trailing break.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }
                builder.Append(text);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Called at the start of operations that need a live handle. It throws
        /// ObjectDisposedException once Dispose has succeeded.
        /// </summary>
        private void VerifyObjectDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(typeof(Pki).FullName);
            }
        }

        /// <summary>
        /// Allocates memory for specified byte array and copies data to it from managed heap
        /// </summary>
        /// <param name="data">Pointer to data needs to be copyied to unmanaged memory. Can be null - memory will be zeroed in this case.</param>
        /// <param name="block">Memory block to initialize with allocated memory</param>
        /// <returns>Object responsible for object memory lifetime management.</returns>
        private static GcInputUnmanagedMemory CopyToUnmanagedMemory(byte[] data, out VcertInterop.mem_blk_t block)
        {
            // No copy is made here: the array is pinned with a GCHandle and the block points
            // straight at it, so native code reads the caller's bytes in place. The pointer is
            // valid only until the returned struct is disposed, which is why callers wrap it in
            // using and finish the native call inside. A null array yields a zeroed block and an
            // unallocated handle whose disposal does nothing.
            block = new VcertInterop.mem_blk_t();
            if (data == null)
            {
                return new GcInputUnmanagedMemory(new GCHandle());
            }
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            block.len = data.Length;
            block.data = handle.AddrOfPinnedObject();
            return new GcInputUnmanagedMemory(handle);
        }

        /// <summary>
        /// Allocates memory for specified byte array and copies data to it from managed heap
        /// </summary>
        /// <param name="data">Pointer to data needs to be copyied to unmanaged memory. Can be null - memory will be zeroed in this case.</param>
        /// <param name="count">Length in bytes to copy from specified pointer</param>
        /// <param name="block">Memory block to initialize with allocated memory</param>
        /// <returns>Object responsible for object memory lifetime management.</returns>
        private static GcInputUnmanagedMemory CopyToUnmanagedMemory(byte[] data, int count, out VcertInterop.mem_blk_t block)
        {
            block = new VcertInterop.mem_blk_t();
            if (data == null)
            {
                return new GcInputUnmanagedMemory(new GCHandle());
            }
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            // len is set to count rather than the array length, so the stream methods can pin a
            // reused chunk buffer and pass only the bytes the last Read returned, such as 1808 of
            // 4096. count is expected to be at most data.Length.
            block.len = count;
            block.data = handle.AddrOfPinnedObject();
            return new GcInputUnmanagedMemory(handle);
        }

        /// <summary>
        /// Allocates memory for specified array of byte arrays and copies data to it from managed heap
        /// </summary>
        /// <param name="datas">Array of arrays of bytes to copy. If any element is null, memblock will be null in result for this element.</param>
        /// <param name="blocks">Memory blocks to initialize with allocated memory</param>
        /// <returns>Object responsible for object memory lifetime management.</returns>
        private static InputUnmanagedMemoryArray CopyToUnmanagedMemory(byte[][] datas, out VcertInterop.mem_blk_t[] blocks)
        {
            // Unlike the single-array overloads, this one copies. Each non-null element gets its
            // own HGlobal allocation of exactly its length, while a null element leaves a zeroed
            // block. datas itself must be non-null.
            blocks = new VcertInterop.mem_blk_t[datas.Length];
            for (int i = 0; i < datas.Length; ++i)
            {
                var data = datas[i];
                blocks[i] = new VcertInterop.mem_blk_t();
                if (data == null)
                {
                    continue;
                }
                blocks[i].len = data.Length;
                blocks[i].data = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, blocks[i].data, data.Length);
            }
            // The returned struct keeps the same blocks array the caller receives. Its Dispose
            // therefore frees the HGlobal memory and also zeroes the data pointers seen through
            // the caller's out array.
            return new InputUnmanagedMemoryArray(blocks);
        }
        
        /// <summary>
        /// Owns one pinning handle. Dispose unpins the array only if the handle was allocated,
        /// which covers the null-input case of CopyToUnmanagedMemory.
        /// </summary>
        private struct GcInputUnmanagedMemory : IDisposable
        {
            private readonly GCHandle handle;
            public GcInputUnmanagedMemory(GCHandle handle)
            {
                this.handle = handle;
            }

            public void Dispose()
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
        }

        /// <summary>
        /// Owns the HGlobal copies made by the array overload of CopyToUnmanagedMemory. This memory
        /// is released with FreeHGlobal, not VCERT_FreeMem, because the toolkit did not allocate
        /// it.
        /// </summary>
        private struct InputUnmanagedMemoryArray : IDisposable
        {
            private readonly VcertInterop.mem_blk_t[] blocks;
            public InputUnmanagedMemoryArray(VcertInterop.mem_blk_t[] blocks)
            {
                this.blocks = blocks;
            }

            public void Dispose()
            {
                for(int i = 0 ; i < blocks.Length; ++i)
                {
                    if(blocks[i].data != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(blocks[i].data);
                        // Each pointer is zeroed after it is freed, so a repeated Dispose skips
                        // entries already released.
                        blocks[i].data = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// Copies memory from VCert allocated memory to byte array
        /// </summary>
        /// <param name="block">Memory block containing data to copy</param>
        /// <returns>Memory block converted to managed object (byte[])</returns>
        private static byte[] CopyFromUnmanagedMemory(ref VcertInterop.mem_blk_t block)
        {
            // Returns an empty array for a block with no data and otherwise copies len bytes. It
            // does not free the block, so callers pair it with ReleaseVCertMemory in a finally.
            if (block.data == IntPtr.Zero)
            {
                return new byte[0];
            }
            var buffer = new byte[block.len];
            Marshal.Copy(block.data, buffer, 0, block.len);
            return buffer;
        }

        /// <summary>
        /// Releases memory allocated by function VCERT_...Mem. This function
        /// should be used for memory allocated by VCERT.
        /// </summary>
        /// <param name="block">Memory block to release</param>
        private void ReleaseVCertMemory(ref VcertInterop.mem_blk_t block)
        {
            ReleaseVCertMemory(interop, handle, ref block);
        }

        /// <summary>
        /// Meant only for memory the toolkit allocated and handed back; blocks built by
        /// CopyToUnmanagedMemory or ReadFromInput are released by their own owners. After freeing,
        /// the block's pointer and length are reset to zero, so calling this twice on one block, or
        /// on a block the call never filled, does nothing.
        /// </summary>
        private static void ReleaseVCertMemory(VcertInterop interop, IntPtr handle, ref VcertInterop.mem_blk_t block)
        {
            if (block.data == IntPtr.Zero)
            {
                return;
            }
            interop.VCERT_FreeMem(handle, block.data);
            block.data = IntPtr.Zero;
            block.len = 0;
        }

        private static VcertInterop CreateInterop(PkiType type)
        {
            // PkiType.RSA selects RsaVcertInterop, and every other enum value, GOST included,
            // selects GostVcertInterop. Each call creates a new interop object.
            return type != PkiType.RSA ? (VcertInterop)new GostVcertInterop() : new RsaVcertInterop();
        }

        /// <summary>
        /// Gets all certificates from local store
        /// </summary>
        public Certificate[] Certificates
        {
            // Runs FindCertificates with a default-constructed Certificate as the template. It
            // therefore throws ObjectDisposedException after Dispose and PkiException when the
            // lookup fails.
            get { return FindCertificates(new FindParameters { Template = new Certificate() }).ToArray(); }
        }

        /// <summary>
        /// Gets array of local certificates profiles.
        /// </summary>
        public string[] Profiles
        {
            // ToArray must stay inside the try because GetProfilesIterator is deferred: its native
            // calls, and their exceptions, happen only while it is enumerated. A missing entry
            // point becomes PkiOutOfDateException. Any other failure, PkiException included,
            // yields an empty array instead of an error.
            get
            {
                try
                {
                    return GetProfilesIterator().ToArray();
                }
                catch (EntryPointNotFoundException)
                {
                    throw new PkiOutOfDateException("Please update Elroro to latest version");
                }
                catch (Exception)
                {
                    return new string[0];
                }
            }
        }

        public static bool IsElroroUpToDate
        {
            get
            {
                return IsElroroUpToDateLazy.Value;
            }
        }

        /// <summary>
        /// Probes the error-text entry point again for each supported type and reports false if any
        /// probe throws. When there are no supported types the loop does nothing and the result is
        /// true.
        /// </summary>
        private static bool CheckIsElroroUpToDate()
        {
            bool result = true;
            foreach (var type in SupportedTypes)
            {
                var interop = CreateInterop(type);
                try
                {
                    interop.VCERT_GetErrorText(0, new StringBuilder(), IntPtr.Zero);
                }
                catch
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs two stages and maps a failure in either to an empty array. First the error-text
        /// probe checks that the type's entry point resolves. Then a temporary Pki on the default
        /// "My" profile lists the profiles. Any exception from Initialize, Profiles or Dispose is
        /// swallowed here, PkiOutOfDateException included.
        /// </summary>
        public static string[] GetProfiles(PkiType type)
        {
            var interop = CreateInterop(type);
            try
            {
                interop.VCERT_GetErrorText(0, new StringBuilder(), IntPtr.Zero);
            }
            catch
            {
                return new string[0];
            }

            try
            {
                using (var pki = Initialize(type))
                {
                    return pki.Profiles;
                }
            }
            catch
            {
                return new string[0];
            }
        }

        private IEnumerable<string> GetProfilesIterator()
        {
            // Profiles are fetched by index, counting up from zero, with one native call per name.
            // Each call gets a fresh 256-character buffer and its capacity as the length.
            for (uint profile = 0; ; ++profile)
            {
                var buffer = new StringBuilder(256);
                var code = interop.VCERT_QueryRegistryProfile(handle, buffer, (uint)buffer.Capacity, profile);
                switch (code)
                {
                    // VCERT_E_REGISTRY_SCAN ends the list, so it stops iteration instead of
                    // raising. Code 0 yields the name, and any other code throws with handle
                    // details. Example: with two profiles, indexes 0 and 1 return 0 and index 2
                    // returns the scan code, so two names are yielded.
                    case (uint)PkiErrorCode.VCERT_E_REGISTRY_SCAN:
                        yield break;
                    case 0:
                        yield return buffer.ToString();
                        break;
                    default:
                        ThrowIfFailed(code, "VCERT_QueryRegistryProfile");
                        break;
                }
            }
        }

        /// <summary>
        /// Создает профиль вместе с сертификатом и цепочкой доверия.
        /// 
        /// Используется в случае отказа от ElroroB
        /// </summary>
        /// <param name="type">Тип PKI</param>
        /// <param name="profile">Имя профиля</param>
        /// <param name="certificate"></param>
        /// <param name="cas"></param>
        /// <param name="crls"></param>
        public static void CreateProfile(PkiType type, string profile, byte[] certificate, byte[][] cas, byte[][] crls)
        {
            var interop = CreateInterop(type);

            // The directory is created before any native call, so it stays on disk even if store
            // or profile creation fails later. The pse and localstore strings both point inside
            // it.
            var directory = PrepareDirectory(profile, type);
            var pse = "pse://signed/" + directory + "/local.pse";
            var localstore = "file://" + directory + "/local.gdbm";

            //Initialize
            var certs = new byte[][] { certificate }.Concat(cas).ToArray();

            IntPtr param;
            // A minimal handle with no profile is enough to create the store. It is kept in param
            // and passed to the handle-taking ThrowIfFailed overload, so failures inside the try
            // carry detailed error lines.
            ThrowIfFailed(interop, interop.VCERT_InitMinimal(out param), "VCERT_InitMinimal");
            try
            {
                // certs puts the profile's own certificate first, followed by the CA certificates,
                // and its length is the count passed with the certificate blocks. cas and crls
                // must be non-null, though either may be empty.
                VcertInterop.mem_blk_t[] certBlocks;
                //Create CRL and cert stores
                using (CopyToUnmanagedMemory(certs, out certBlocks))
                {
                    VcertInterop.mem_blk_t[] crlBlocks;
                    using (CopyToUnmanagedMemory(crls, out crlBlocks))
                    {
                        // Both sets of blocks are HGlobal copies held by the nested using
                        // statements. They stay allocated for the whole
                        // VCERT_CreateCertificateStore call and are freed right after it, CRL
                        // blocks first. pse and localstore are passed by reference.
                        ThrowIfFailed(interop, param, interop.VCERT_CreateCertificateStore(param, certBlocks, (uint)certs.Length, crlBlocks, (uint)crls.Length, ref pse, ref localstore, 0),
                            "VCERT_CreateCertificateStore");
                    }
                }

                //Create registry profile
                ThrowIfFailed(interop, param, interop.VCERT_CreateRegistryProfile(param, profile, directory, 0), "VCERT_CreateRegistryProfile");
            }
            finally
            {
                // The temporary handle is uninitialized in finally, whether or not store and
                // profile creation succeeded.
                ThrowIfFailed(interop, interop.VCERT_Uninitialize(param), "VCERT_Uninitialize");
            }
        }

        private static string PrepareDirectory(string profile, PkiType type)
        {
            // GOST profiles go under the xcs folder and every other type under rcs, both inside an
            // ELRORO folder in the user's roaming application data. Example: GOST with profile
            // "Main" gives <ApplicationData>\ELRORO\xcs\Main.
            var workDir = "ELRORO\\" + ((type == PkiType.GOST) ? "xcs" : "rcs") + "\\" + profile;
            var specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var directory = Path.Combine(specialFolder, workDir);
            if (!Directory.Exists(directory))
            {
                // CreateDirectory also creates any missing ELRORO and type folders along the path.
                Directory.CreateDirectory(directory);
            }
            return directory;
        }

        #region [find certificates]

        /// <summary>
        /// Lookups for certificates in local store according to criteria
        /// </summary>
        /// <param name="param">Lookup criteria</param>
        public Certificate[] FindCertificates(FindParameters param)
        {
            if (param == null)
            {
                throw new ArgumentNullException("param");
            }
            VerifyObjectDisposed();
            // _Fill converts the managed criteria into the native find_param_t. An
            // ArgumentException from it is rethrown naming "param", with the original kept as the
            // inner exception.
            VcertInterop.find_param_t findParam = new VcertInterop.find_param_t();
            try
            {
                param._Fill(ref findParam);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Specified parameters are invalid", "param", e);
            }
            VcertInterop.find_result_t findResult = new VcertInterop.find_result_t();
            try
            {
                var error = interop.VCERT_FindCert(handle, ref findParam, out findResult);
                switch (error)
                {
                    case 0:
                    // VCERT_I_NOT_FOUND is treated as a successful search. A lookup with no match
                    // returns whatever certificates the result holds, which is none when its certs
                    // pointer is zero, instead of throwing.
                    case (uint)PkiErrorCode.VCERT_I_NOT_FOUND:
                        // ToArray runs while the return value is evaluated, before the finally
                        // below frees the native result. This lets the deferred ReadCertificates
                        // read the array while it still exists.
                        return ReadCertificates(findResult).ToArray();
                    default:
                        ThrowIfFailed(error, "VCERT_FindCert");
                        // ThrowIfFailed throws for every non-zero code, so this return is never
                        // reached at run time; the compiler requires a value on this path.
                        return null;
                }
            }
            finally
            {
                // The native find result is released only when it reports at least one entry. The
                // filled parameters are freed on both the success and the failure paths.
                if (findResult.num > 0)
                {
                    interop.VCERT_FreeFindResult(handle, ref findResult);
                }
                FindParameters._Free(ref findParam);
            }
        }

        /// <summary>
        /// Walks a native array of certificate_t records laid out back to back. Each step reads one
        /// record and advances the pointer by its marshalled size; for example, with num 3 it reads
        /// at certs, certs+size and certs+2×size. res is a copy, so moving res.certs leaves the
        /// caller's struct unchanged. The iterator is deferred and must be enumerated before the
        /// result is freed.
        /// </summary>
        internal static IEnumerable<Certificate> ReadCertificates(VcertInterop.find_result_t res)
        {
            if (res.certs == IntPtr.Zero)
            {
                yield break;
            }
            int size = Marshal.SizeOf(typeof(VcertInterop.certificate_t));
            for (uint i = 0; i < res.num; ++i)
            {
                var info = (VcertInterop.certificate_t)Marshal.PtrToStructure(res.certs, typeof(VcertInterop.certificate_t));
                yield return new Certificate(info);
                res.certs = res.certs + size;
            }
        }

        #endregion

        #region [import/export certificate]

        /// <summary>
        /// Imports certificate to cryptographic store
        /// </summary>
        /// <param name="buffer">Buffer containing certificate. Do not throw exception if certificated imported.</param>
        /// <param name="setActive">Mark imported certificate as user's certificate in addition</param>
        /// <param name="exportToLocalStore">Export to system local store (Current user)</param>
        public void ImportCertificate(byte[] buffer, bool setActive = false, bool exportToLocalStore = false)
        {
            // An empty buffer is rejected with the same ArgumentNullException as a null one.
            if (buffer == null || buffer.Length == 0)
            {
                throw new ArgumentNullException("buffer");
            }
            VerifyObjectDisposed();
            // The certificate flag is always set; setActive adds the own-certificate flag.
            var flags = VcertInterop.FLAG_IMPORT_CERTIFICATE;
            if (setActive)
            {
                flags |= VcertInterop.FLAG_IMPORT_MY_CERTIFICATE;
            }
            // The toolkit import happens first. When exportToLocalStore is set, the same bytes are
            // then parsed as an X509Certificate2 and added to the current user's My store, so a
            // parse or store failure there comes after the toolkit import has already succeeded.
            Import(buffer, flags);

            if (!exportToLocalStore)
            {
                return;
            }

            X509Store root = null;
            try
            {
                root = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                root.Open(OpenFlags.ReadWrite);
                var cert2 = new X509Certificate2(buffer);
                root.Add(cert2);
            }
            finally
            {
                // Close runs only if the store object was created.
                if (root != null)
                {
                    root.Close();
                }
            }
        }

        /// <summary>
        /// Imports updates to list of trusted certificates, CRLs or unwanted certificates
        /// </summary>
        /// <param name="buffer">Memory region with updates</param>
        public void ImportUpdates(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                throw new ArgumentNullException("buffer");
            }
            VerifyObjectDisposed();
            // Updates pass FLAG_IMPORT_UPDATE alone, with no certificate flags.
            Import(buffer, VcertInterop.FLAG_IMPORT_UPDATE);
        }

        /// <summary>
        /// Shared by both import methods. The buffer stays pinned for the duration of
        /// VCERT_ImportMem, and flag is the only field set in import_param_t.
        /// </summary>
        private void Import(byte[] buffer, int flags)
        {
            VcertInterop.mem_blk_t block;
            using (CopyToUnmanagedMemory(buffer, out block))
            {
                var info = new VcertInterop.import_param_t
                {
                    flag = flags,
                };
                ThrowIfFailed(interop.VCERT_ImportMem(handle, ref info, ref block), "VCERT_ImportMem");
            }
        }

        /// <summary>
        /// Returns normally when the certificate validates, and a failure surfaces as PkiException.
        /// Default verify_param_t values are used, and the certificate_t the toolkit returns is
        /// discarded.
        /// </summary>
        public void VerifyCertificate(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                throw new ArgumentNullException("buffer");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t certificate;
            using (CopyToUnmanagedMemory(buffer, out certificate))
            {
                VcertInterop.verify_param_t param = new VcertInterop.verify_param_t();
                VcertInterop.certificate_t cert;
                ThrowIfFailed(interop.VCERT_VerifyCert(handle, ref param, ref certificate, out cert), "VCERT_VerifyCert");
            }
        }

        /// <summary>
        /// Разбирает X501Name на составляющие
        /// </summary>
        /// <param name="cert">Сертификат, X501Name (Subject или Issuer) которого нужно разобрать</param>
        /// <param name="info">Информация о каком X501Name нужно получить (VCERT_CERT_INFO_SUBJECT или VCERT_CERT_INFO_ISSUER)</param>
        /// <returns></returns>
        public Certificate ParseCertificate(byte[] cert, uint info)
        {
            if (cert == null || cert.Length == 0)
            {
                throw new ArgumentNullException("cert");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t blk;
            using (CopyToUnmanagedMemory(cert, out blk))
            {
                var certificate = IntPtr.Zero;
                try
                {
                    // The parsed fields land in an unmanaged buffer sized for certificate_t. It is
                    // marshalled back into a managed struct before Certificate is built, and freed
                    // in finally whether or not parsing succeeded.
                    certificate = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VcertInterop.certificate_t)));
                    ThrowIfFailed(interop.VCERT_ParseCert(handle, ref blk, info, certificate), "VCERT_ParseCert");
                    var result = (VcertInterop.certificate_t)Marshal.PtrToStructure(certificate, typeof(VcertInterop.certificate_t));
                    return new Certificate(result);
                }
                finally
                {
                    if (certificate != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(certificate);
                    }
                }
            }
        }

        /// <summary>
        /// cert is validated before param, so a call with both missing reports cert. _Fill returns
        /// false instead of throwing on bad parameters. The native add_param_t it fills is released
        /// in finally after VCERT_AddCertificate, whether that call succeeds or not.
        /// </summary>
        public void AddCertificate(AddParameters param, byte[] cert)
        {
            if (cert == null || cert.Length == 0)
            {
                throw new ArgumentNullException("cert");
            }
            if (param == null)
            {
                throw new ArgumentNullException("param");
            }
            VerifyObjectDisposed();
            VcertInterop.add_param_t certParam;
            if (!param._Fill(out certParam))
            {
                throw new ArgumentException("Wrong parameters", "param");
            }
            VcertInterop.mem_blk_t certBlk;
            using (CopyToUnmanagedMemory(cert, out certBlk))
            {
                try
                {
                    ThrowIfFailed(interop.VCERT_AddCertificate(handle, ref certParam, ref certBlk), "VCERT_AddCertificate");
                }
                finally
                {
                    AddParameters._Free(ref certParam);
                }
            }
        }

        #endregion

        public byte[] HashMemory(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t block;
            using (CopyToUnmanagedMemory(data, out block))
            {
                // The digest comes back in a toolkit-allocated block. It is copied to a managed
                // array and the block is released in finally.
                var result = new VcertInterop.mem_blk_t();
                try
                {
                    ThrowIfFailed(interop.VCERT_HashMem(handle, ref block, ref result), "VCERT_HashMem");
                    return CopyFromUnmanagedMemory(ref result);
                }
                finally
                {
                    ReleaseVCertMemory(ref result);
                }
            }
        }
        
        #region [sign]

        public byte[] SignStream(SignParameters parameters, Stream stream, byte[] signIn)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            VerifyObjectDisposed();
            // flag starts at zero before _Fill sets it from the managed parameters. A false return
            // aborts with ArgumentException before any native call.
            var param = new VcertInterop.sign_param_t { flag = 0 };
            if (!parameters._Fill(ref param))
            {
                throw new ArgumentException("Param");
            }
            IntPtr sctx;
            VcertInterop.mem_blk_t signInBlk;
            // signIn may be null, which gives an empty block. It stays pinned only for the init
            // call, which creates the streaming context sctx; the update and final calls then
            // receive sctx by reference.
            using (CopyToUnmanagedMemory(signIn, out signInBlk))
            {
                ThrowIfFailed(interop.VCERT_StrSignInitMem(handle, ref param, ref signInBlk, out sctx), "VCERT_StrSignInitMem");
            }
            // One chunk buffer is reused for every read. Pinning it per update with the count just
            // read keeps stale bytes from an earlier, longer read out of the block. Example: a
            // 10000-byte stream read in full chunks feeds 4096, 4096 and 1808 bytes.
            var buffer = new byte[STREAM_CHUNK_SIZE];
            while (true)
            {
                var bytes = stream.Read(buffer, 0, buffer.Length);
                // Only a read of zero bytes ends the stream; a short read may come before its end.
                if (bytes <= 0)
                {
                    break;
                }
                VcertInterop.mem_blk_t inputBlock;
                using (CopyToUnmanagedMemory(buffer, bytes, out inputBlock))
                {
                    ThrowIfFailed(interop.VCERT_StrSignUpdateMem(handle, ref param, ref sctx, ref inputBlock), "VCERT_StrSignUpdateMem");
                }
            }
            // The final call returns the signature in toolkit memory. It is copied out before
            // finally releases that memory and frees the native sign parameters.
            var result = new VcertInterop.mem_blk_t();
            try
            {
                ThrowIfFailed(interop.VCERT_StrSignFinalMem(handle, ref param, ref sctx, ref result), "VCERT_StrSignFinalMem");
                return CopyFromUnmanagedMemory(ref result);
            }
            finally
            {
                ReleaseVCertMemory(ref result);
                SignParameters._Free(ref param);
            }
        }

        /// <summary>
        /// Signs in-memory data using parameters specified
        /// </summary>
        /// <param name="parameters">Signing params</param>
        /// <param name="data">Data to sign</param>
        /// <param name="signIn">Input signing context (SignedData structure)</param>
        /// <returns></returns>
        public byte[] SignMemory(SignParameters parameters, byte[] data, byte[] signIn)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            // Data is required only in detached mode. Otherwise null or empty data is allowed and
            // reaches the toolkit as an empty block.
            if (parameters.Detached && (data == null || data.Length == 0))
            {
                throw new ArgumentNullException("data");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t block = new VcertInterop.mem_blk_t();
            var param = new VcertInterop.sign_param_t { flag = 0 };
            if (!parameters._Fill(ref param))
            {
                throw new ArgumentException("Invalid parameters", "parameters");
            }
            VcertInterop.mem_blk_t inputBlock, signInBlock;
            // Both inputs stay pinned for the single VCERT_SignMem call. The inner finally
            // releases the toolkit result block and the native parameters, and it runs before the
            // using statements remove the pins.
            using (CopyToUnmanagedMemory(data, out inputBlock))
            using (CopyToUnmanagedMemory(signIn, out signInBlock))
            {
                try
                {
                    ThrowIfFailed(interop.VCERT_SignMem(handle, ref param, ref inputBlock, ref signInBlock, ref block), "VCERT_SignMem");
                    return CopyFromUnmanagedMemory(ref block);
                }
                finally
                {
                    ReleaseVCertMemory(ref block);
                    SignParameters._Free(ref param);
                }
            }
        }

        /// <summary>
        /// Verifies memory data
        /// </summary>
        /// <param name="parameters">Signature verification parameters. If parameters.Detached is set to false, sign parameter must present</param>
        /// <param name="data">Signed or plain data</param>
        /// <param name="sign">Signature.</param>
        /// <param name="signOut">Passed signature if it was set to input or provided signature, used for verify. Do not modify in scope of this call</param>
        /// <param name="results">Results of signature verification.</param>
        /// <returns>True on valid signature, False otherwise</returns>
        public bool VerifyMemory(VerifyParameters parameters, byte[] data, byte[] sign, out byte[] signOut, out VerifyResultCollection results)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (parameters.Detached && (data == null || data.Length == 0))
            {
                throw new ArgumentNullException("data");
            }
            VerifyObjectDisposed();
            // signOut defaults to an empty array rather than null, so callers get a non-null value
            // whenever the method returns.
            signOut = new byte[0];
            VcertInterop.verify_param_t param;
            if (!parameters._Fill(out param))
            {
                throw new ArgumentException("Invalid parameters", "parameters");
            }
            VcertInterop.mem_blk_t inputBlock, signInBlock;
            using (CopyToUnmanagedMemory(data, out inputBlock))
            using (CopyToUnmanagedMemory(sign, out signInBlock))
            {
                VcertInterop.mem_blk_t signOutBlock = new VcertInterop.mem_blk_t();
                var result = new VcertInterop.verify_result_t { signNum = 0 };
                try
                {
                    var err = interop.VCERT_VerifyMem(handle, ref param, ref inputBlock, ref signInBlock, ref signOutBlock, ref result);
                    switch (err)
                    {
                        case 0:
                        // VCERT_W_ERROR is handled like success for output: results are still
                        // built, and so is signOut when DeleteSignature is set and the toolkit
                        // returned bytes. The method still returns false, because only code 0
                        // counts as a valid signature. Any other code sets results to null and
                        // throws.
                        case (uint)PkiErrorCode.VCERT_W_ERROR:
                            if (parameters.DeleteSignature && signOutBlock.len > 0)
                            {
                                signOut = CopyFromUnmanagedMemory(ref signOutBlock);
                            }
                            // VerifyResultCollection is built from the native result before
                            // finally frees it. VCERT_FreeVerifyResult runs only when at least one
                            // signature was reported.
                            results = new VerifyResultCollection(interop, ref result);
                            break;
                        default:
                            results = null;
                            ThrowIfFailed(err, "VCERT_VerifyMem");
                            break;
                    }
                    return err == 0;
                }
                finally
                {
                    ReleaseVCertMemory(ref signOutBlock);
                    if (result.signNum > 0)
                    {
                        interop.VCERT_FreeVerifyResult(handle, ref result);
                    }
                    VerifyParameters._Free(ref param);
                }
            }
        }

        /// <summary>
        /// Streaming counterpart of VerifyMemory, using init, update and final calls over 4096-byte
        /// chunks. One difference: signOut is null rather than an empty array unless
        /// DeleteSignature is set and the toolkit returns signature bytes.
        /// </summary>
        public bool VerifyStream(VerifyParameters parameters, Stream stream, byte[] sign, out byte[] signOut, out VerifyResultCollection results)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            VerifyObjectDisposed();
            VcertInterop.verify_param_t param;
            if (!parameters._Fill(out param))
            {
                throw new ArgumentException("Wrong parameters", "parameters");
            }
            IntPtr verCtx;
            VcertInterop.mem_blk_t signBlk;
            using (CopyToUnmanagedMemory(sign, out signBlk))
            {
                // The signature is pinned only for the init call. The verification context verCtx
                // is then passed by reference to each update and to the final call.
                ThrowIfFailed(interop.VCERT_StrVerifyInitMem(handle, ref param, ref signBlk, out verCtx), "VCERT_StrVerifyInitMem");
            }
            var buffer = new byte[STREAM_CHUNK_SIZE];
            while (true)
            {
                var bytes = stream.Read(buffer, 0, buffer.Length);
                // As in SignStream, only a read of zero bytes ends the stream.
                if (bytes <= 0)
                {
                    break;
                }
                VcertInterop.mem_blk_t inputBlock;
                using (CopyToUnmanagedMemory(buffer, bytes, out inputBlock))
                {
                    ThrowIfFailed(interop.VCERT_StrVerifyUpdateMem(handle, ref param, ref verCtx, ref inputBlock), "VCERT_StrVerifyUpdateMem");
                }
            }
            VcertInterop.mem_blk_t signOutBlock = new VcertInterop.mem_blk_t();
            var result = new VcertInterop.verify_result_t { signNum = 0 };
            try
            {
                var err = interop.VCERT_StrVerifyFinalMem(handle, ref param, ref verCtx, ref signOutBlock, ref result);
                signOut = null;
                results = null;
                switch (err)
                {
                    case 0:
                    case (uint)PkiErrorCode.VCERT_W_ERROR:
                        if (parameters.DeleteSignature && signOutBlock.len > 0)
                        {
                            signOut = new byte[signOutBlock.len];
                            // Copied directly with Marshal.Copy rather than
                            // CopyFromUnmanagedMemory. The block is still released in finally.
                            Marshal.Copy(signOutBlock.data, signOut, 0, signOutBlock.len);
                        }
                        results = new VerifyResultCollection(interop, ref result);
                        break;
                    default:
                        ThrowIfFailed(err, "VCERT_StrVerifyFinalMem");
                        break;
                }
                return err == 0;
            }
            finally
            {
                ReleaseVCertMemory(ref signOutBlock);
                if (result.signNum > 0)
                {
                    interop.VCERT_FreeVerifyResult(handle, ref result);
                }
                VerifyParameters._Free(ref param);
            }
        }

        /// <summary>
        /// Passes the signed input to VCERT_DetachSignMem, which fills two toolkit blocks. The
        /// first is returned and the second is handed out as sign. Both are copied to managed
        /// arrays and released in finally, including when the call fails.
        /// </summary>
        public byte[] DetachSignature(byte[] input, out byte[] sign)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException("input");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t inputBlk;
            using (CopyToUnmanagedMemory(input, out inputBlk))
            {
                VcertInterop.mem_blk_t detachedBlk = new VcertInterop.mem_blk_t();
                VcertInterop.mem_blk_t signBlk = new VcertInterop.mem_blk_t();
                try
                {
                    ThrowIfFailed(interop.VCERT_DetachSignMem(handle, ref inputBlk, ref detachedBlk, ref signBlk), "VCERT_DetachSignMem");
                    var result = CopyFromUnmanagedMemory(ref detachedBlk);
                    sign = CopyFromUnmanagedMemory(ref signBlk);
                    return result;
                }
                finally
                {
                    ReleaseVCertMemory(ref detachedBlk);
                    ReleaseVCertMemory(ref signBlk);
                }
            }
        }

        /// <summary>
        /// Sings pre-computed hash. Does not digest data before signing.
        /// </summary>
        /// <param name="hash">Precompued hash to make the signature</param>
        /// <returns>Ready signature</returns>
        public byte[] SignHash(byte[] hash)
        {
            if (hash == null || hash.Length == 0)
            {
                throw new ArgumentNullException("hash");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t inputBlk;
            // The hash is passed as given. The certificate pointer stays zero for the call, and
            // CertificateId._Free receives that same zero pointer in finally.
            using (CopyToUnmanagedMemory(hash, out inputBlk))
            {
                VcertInterop.mem_blk_t signBlk = new VcertInterop.mem_blk_t();
                IntPtr cert = IntPtr.Zero;
                try
                {
                    ThrowIfFailed(interop.VCERT_SignHashMem(handle, cert, ref inputBlk, ref signBlk), "VCERT_SignHashMem");
                    return CopyFromUnmanagedMemory(ref signBlk);
                }
                finally
                {
                    ReleaseVCertMemory(ref signBlk);
                    CertificateId._Free(cert);
                }
            }
        }

        public byte[] AttachSignature(byte[] data, byte[] sign)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }
            if (sign == null || sign.Length == 0)
            {
                throw new ArgumentNullException("sign");
            }
            VerifyObjectDisposed();
            var result = new VcertInterop.mem_blk_t();
            try
            {
                VcertInterop.mem_blk_t inputBlk, signBlk;
                using (CopyToUnmanagedMemory(data, out inputBlk))
                using (CopyToUnmanagedMemory(sign, out signBlk))
                {
                    // The pinned inputs are released when the using block ends, before the result
                    // is copied. The copy reads only the result block, which is toolkit memory
                    // released in the outer finally.
                    ThrowIfFailed(interop.VCERT_AttachSignMem(handle, ref inputBlk, ref signBlk, ref result), "VCERT_AttachSignMem");
                }
                return CopyFromUnmanagedMemory(ref result);
            }
            finally
            {
                ReleaseVCertMemory(ref result);
            }
        }

        #endregion
        #region [encrypt]

        public byte[] EncryptMemory(EncryptParameters parameters, byte[] data)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }
            // At least one receiver is required before any parameter conversion or native call.
            // Receivers must be non-null for this check to run.
            if (parameters.Receivers.Count <= 0)
            {
                throw new ArgumentException("number of receivers cannot be 0", "parameters");
            }
            VerifyObjectDisposed();
            VcertInterop.encrypt_param_t param = new VcertInterop.encrypt_param_t();
            try
            {
                // This _Fill reports bad parameters by throwing ArgumentException, unlike the sign
                // and decrypt parameter classes, which return false. The exception is rethrown
                // naming "parameters", with the original kept as the inner exception.
                parameters._Fill(ref param);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Invalid encryption parameters", "parameters", e);
            }
            VcertInterop.mem_blk_t inputBlk;
            using (CopyToUnmanagedMemory(data, out inputBlk))
            {
                VcertInterop.mem_blk_t result = new VcertInterop.mem_blk_t();
                try
                {
                    ThrowIfFailed(interop.VCERT_EncryptMem(handle, ref param, ref inputBlk, ref result), "VCERT_EncryptMem");
                    return CopyFromUnmanagedMemory(ref result);
                }
                finally
                {
                    ReleaseVCertMemory(ref result);
                    EncryptParameters._Free(ref param);
                }
            }
        }

        public void EncryptStream(EncryptParameters parameters, Stream input, Stream output)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }
            if (parameters.Receivers.Count <= 0)
            {
                throw new ArgumentException("Number of receivers cannot be 0", "parameters");
            }
            VerifyObjectDisposed();
            VcertInterop.encrypt_param_t param = new VcertInterop.encrypt_param_t();
            try
            {
                parameters._Fill(ref param);
                param.flag |= 1u; // always detached
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Invalid encryption parameters", "parameters", e);
            }
            try
            {
                // The encryption context is created from the parameters alone. No input is read
                // until the update loop.
                IntPtr ectx;
                ThrowIfFailed(interop.VCERT_StrEncryptInitMem(handle, ref param, out ectx), "VCERT_StrEncryptInitMem");
                VcertInterop.mem_blk_t result = new VcertInterop.mem_blk_t();
                var inbuffer = new byte[STREAM_CHUNK_SIZE];
                var outbuffer = new byte[STREAM_CHUNK_SIZE];

                while (true)
                {
                    var bytes = input.Read(inbuffer, 0, inbuffer.Length);
                    if (bytes <= 0)
                    {
                        break;
                    }
                    VcertInterop.mem_blk_t inputBlk;
                    using (CopyToUnmanagedMemory(inbuffer, bytes, out inputBlk))
                    {
                        ThrowIfFailed(interop.VCERT_StrEncryptUpdateMem(handle, ref param, ref ectx, ref inputBlk, ref result), "VCERT_StrEncryptUpdateMem");
                    }
                    // Each update may return output. CopyToOutput writes nothing for a block with
                    // no data, and ReleaseVCertMemory resets result so the next update starts with
                    // a zeroed block.
                    CopyToOutput(result.data, result.len, outbuffer, output);
                    ReleaseVCertMemory(ref result);
                }

                // The final call returns whatever output the toolkit still holds. It is written
                // and released the same way as the update output.
                ThrowIfFailed(interop.VCERT_StrEncryptFinalMem(handle, ref param, ref ectx, ref result), "VCERT_StrEncryptFinalMem");
                CopyToOutput(result.data, result.len, outbuffer, output);
                ReleaseVCertMemory(ref result);
            }
            finally
            {
                EncryptParameters._Free(ref param);
            }
        }

        /// <summary>
        /// Decrypts memory data
        /// </summary>
        /// <param name="parameters">Decryption parameters. Ignores parameters.Detached property.</param>
        /// <param name="crypt">Input crypto data with detached encrypted content</param>
        /// <returns>Decrypted content as a byte array.</returns>
        public byte[] DecryptMemory(DecryptParameters parameters, byte[] crypt)
        {
            // Discards the DecryptResult. The full overload still builds it and frees its native
            // counterpart.
            DecryptResult decryptResult;
            return DecryptMemory(parameters, crypt, out decryptResult);
        }

        /// <summary>
        /// Decrypts memory data
        /// </summary>
        /// <param name="parameters">Decryption parameters. Ignores parameters.Detached property.</param>
        /// <param name="input">Input crypto data with detached encrypted content</param>
        /// <param name="decryptResult">If not null, contains decryption results like receiver's or sender's certificates</param>
        /// <returns>Decrypted content as a byte array.</returns>
        public byte[] DecryptMemory(DecryptParameters parameters, byte[] input, out DecryptResult decryptResult)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException("input");
            }
            VerifyObjectDisposed();
            VcertInterop.decrypt_param_t param;
            // _Fill returns false rather than throwing on bad parameters. Its second argument is
            // true here, while DecryptStream calls it without one.
            if (!parameters._Fill(out param, true))
            {
                throw new ArgumentException("Invalid decryption parameters", "parameters");
            }
            VcertInterop.mem_blk_t inputBlk;
            using (CopyToUnmanagedMemory(input, out inputBlk))
            {
                var result = new VcertInterop.decrypt_result_t();
                // The result structure lives in unmanaged memory and is initialized from a default
                // decrypt_result_t without releasing old contents, since freshly allocated memory
                // has none. The toolkit writes into it through resultPtr.
                var resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(result));
                Marshal.StructureToPtr(result, resultPtr, false);
                VcertInterop.mem_blk_t outputBlk = new VcertInterop.mem_blk_t();
                try
                {
                    ThrowIfFailed(interop.VCERT_DecryptMem(handle, ref param, ref inputBlk, ref outputBlk, resultPtr), "VCERT_DecryptMem");
                    var buffer = CopyFromUnmanagedMemory(ref outputBlk);
                    // Read back only after a successful call. DecryptResult is built from it
                    // before finally releases the toolkit-side parts.
                    result = (VcertInterop.decrypt_result_t)Marshal.PtrToStructure(resultPtr,
                        typeof(VcertInterop.decrypt_result_t));
                    decryptResult = new DecryptResult(ref result);
                    return buffer;
                }
                finally
                {
                    ReleaseVCertMemory(ref outputBlk);
                    // VCERT_FreeDecryptResult is called only when the copied-back result has a
                    // non-zero sender.fields. The unmanaged structure itself is then released with
                    // FreeHGlobal.
                    if (result.sender.fields != 0)
                    {
                        interop.VCERT_FreeDecryptResult(handle, resultPtr);
                    }
                    Marshal.FreeHGlobal(resultPtr);
                    DecryptParameters._Free(ref param);
                }
            }
        }

        public void DecryptStream(DecryptParameters parameters, Stream input, Stream output)
        {
            DecryptResult decryptResult;
            DecryptStream(parameters, input, output, out decryptResult);
        }

        /// <summary>
        /// Decrypts a seekable input in three phases. First, an init phase retries with larger
        /// buffers while VCERT_StrDecryptInitMem reports VCERT_E_DECRYPT_FORMAT. Next, an update
        /// loop re-reads part of each chunk as the toolkit directs. Last, a final call yields the
        /// DecryptResult. input must support Seek and Length.
        /// </summary>
        public void DecryptStream(DecryptParameters parameters, Stream input, Stream output, out DecryptResult decryptResult)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }
            VerifyObjectDisposed();
            VcertInterop.decrypt_param_t param;
            if (!parameters._Fill(out param))
            {
                throw new ArgumentException("Invalid decryption parameters", "parameters");
            }
            try
            {
                param.flag |= 1u;//always detached

                var sctx = IntPtr.Zero;
                var inputBlk = new VcertInterop.mem_blk_t();
                var buffer = new byte[STREAM_CHUNK_SIZE];
                var decLength = 0u;
                while (true)
                {
                    try
                    {
                        // Each attempt reads up to buffer.Length bytes into a new HGlobal block.
                        // The finally below frees that block whether the init succeeds, throws the
                        // format error or fails in some other way.
                        ReadFromInput(input, buffer, ref inputBlk);
                        ThrowIfFailed(interop.VCERT_StrDecryptInitMem(handle, ref param, ref inputBlk, ref decLength, out sctx), "VCERT_StrDecryptInitMem");
                        // decLength, returned by the toolkit, moves the stream back so those bytes
                        // are read again by the update loop. Example: if 4096 bytes were read and
                        // decLength is 3096, the next read starts 1000 bytes past where this read
                        // began.
                        input.Seek(-(long)decLength, SeekOrigin.Current);
                        break;
                    }
                    catch(PkiException e) when(e.Error == PkiErrorCode.VCERT_E_DECRYPT_FORMAT)
                    {
                        // A format error triggers a retry with a doubled buffer from the start of
                        // the stream, unless the buffer already covers the whole input or exceeds
                        // MAX_STREAM_CHUNK_SIZE. Sizes run 4096, 8192 and so on. 0x8000000 is not
                        // above the limit, so one more doubling to 0x10000000 is tried before the
                        // error is rethrown.
                        if (buffer.Length >= input.Length || buffer.Length > MAX_STREAM_CHUNK_SIZE)
                        {
                            throw;
                        }
                        buffer = new byte[buffer.Length * 2];
                        input.Seek(0, SeekOrigin.Begin);
                        // Before a retry, decLength is set to the total input length and passed by
                        // reference into the next init call.
                        decLength = (uint)input.Length;
                    }
                    finally
                    {
                        if (inputBlk.data != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(inputBlk.data);
                            inputBlk.data = IntPtr.Zero;
                        }
                    }
                }
                // A buffer grown during the init phase is replaced by a standard chunk buffer for
                // the update loop.
                if (buffer.Length != STREAM_CHUNK_SIZE)
                {
                    buffer = new byte[STREAM_CHUNK_SIZE];
                }
                var outputBlk = new VcertInterop.mem_blk_t();
                var outbuffer = new byte[STREAM_CHUNK_SIZE];
                while (true)
                {
                    try
                    {
                        // A read of zero bytes ends the loop. The zero-length block it produced is
                        // still handled by the finally below.
                        var bytes = ReadFromInput(input, buffer, ref inputBlk);
                        if (bytes <= 0)
                        {
                            break;
                        }
                        // As with the init call, each update reports decLength, and the stream
                        // moves back by that many bytes before the next read. The loop also ends
                        // as soon as an update reports decLength as zero.
                        ThrowIfFailed(interop.VCERT_StrDecryptUpdateMem(handle, ref param, ref sctx, ref inputBlk, ref decLength, ref outputBlk), "VCERT_StrDecryptUpdateMem");
                        input.Seek(-(long)decLength, SeekOrigin.Current);
                        // Decrypted output, when present, is written in chunk-sized slices, and
                        // its toolkit block is released before the next read.
                        CopyToOutput(outputBlk.data, outputBlk.len, outbuffer, output);
                        ReleaseVCertMemory(ref outputBlk);
                        if (decLength == 0)
                        {
                            break;
                        }
                    }
                    finally
                    {
                        if (inputBlk.data != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(inputBlk.data);
                            inputBlk.data = IntPtr.Zero;
                        }
                    }
                }
                
                var result = new VcertInterop.decrypt_result_t();
                var resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(result));
                try
                {
                    // As in DecryptMemory, the result structure lives in unmanaged memory
                    // initialized from a default value. It is read back after the final call, and
                    // its toolkit parts are freed only when sender.fields is non-zero.
                    Marshal.StructureToPtr(result, resultPtr, false);
                    ThrowIfFailed(interop.VCERT_StrDecryptFinalMem(handle, ref param, ref sctx, resultPtr), "VCERT_StrDecryptFinalMem");

                    result = (VcertInterop.decrypt_result_t)Marshal.PtrToStructure(resultPtr, typeof(VcertInterop.decrypt_result_t));
                    decryptResult = new DecryptResult(ref result);
                    if (result.sender.fields != 0)
                    {
                        interop.VCERT_FreeDecryptResult(handle, resultPtr);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(resultPtr);
                }
            }
            finally
            {
                DecryptParameters._Free(ref param);
            }
        }

        /// <summary>
        /// Reads once into buffer and copies exactly the bytes read into a new HGlobal block. The
        /// caller owns that block and frees it with FreeHGlobal, not ReleaseVCertMemory. At end of
        /// stream it returns 0 with a zero-length block.
        /// </summary>
        private static int ReadFromInput(Stream stream, byte[] buffer, ref VcertInterop.mem_blk_t block)
        {
            var bytes = stream.Read(buffer, 0, buffer.Length);
            block.data = Marshal.AllocHGlobal(bytes);
            block.len = bytes;
            Marshal.Copy(buffer, 0, block.data, bytes);
            return bytes;
        }

        /// <summary>
        /// Writes length bytes from native memory to the stream through the managed buffer, at most
        /// buffer.Length at a time; a zero pointer writes nothing. Example: length 10000 with a
        /// 4096-byte buffer writes 4096, 4096, then 1808.
        /// </summary>
        private static void CopyToOutput(IntPtr ptr, int length, byte[] buffer, Stream stream)
        {
            if (ptr == IntPtr.Zero)
            {
                return;
            }
            int offset = 0;
            while (true)
            {
                var count = length - offset;
                if (count <= 0)
                {
                    break;
                }
                if (count > buffer.Length)
                {
                    count = buffer.Length;
                }
                Marshal.Copy(ptr + offset, buffer, 0, count);
                stream.Write(buffer, 0, count);
                offset += count;
            }
        }

        #endregion
        #region [ misc ]

        public EncryptedInfoResult EncryptedMemoryInfo(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException("input");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t inputBlk;
            using (CopyToUnmanagedMemory(input, out inputBlk))
            {
                // The toolkit fills encrypted_info_result_t, and EncryptedInfoResult.Create
                // converts it while the input is still pinned.
                VcertInterop.encrypted_info_result_t result;
                ThrowIfFailed(interop.VCERT_EncryptedInfoMem(handle, ref inputBlk, out result), "VCERT_EncryptedInfoMem");
                return EncryptedInfoResult.Create(ref result);
            }
        }

        public SignedInfoResult SignedInfoMem(byte[] signedData)
        {
            if (signedData == null || signedData.Length == 0)
            {
                throw new ArgumentNullException("signedData");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t inputBlk;
            using (CopyToUnmanagedMemory(signedData, out inputBlk))
            {
                var result = new VcertInterop.sign_info_result_t();
                try
                {
                    ThrowIfFailed(interop.VCERT_SignedInfoMem(handle, ref inputBlk, out result), "VCERT_SignedInfoMem");
                    return new SignedInfoResult(ref result);
                }
                finally
                {
                    // VCERT_FreeSignedInfoResult runs in finally: after SignedInfoResult has read
                    // the structure on success, and also when the info call fails.
                    interop.VCERT_FreeSignedInfoResult(handle, ref result);
                }
            }
        }

        /// <summary>
        /// Разбирает X501Name на составляющие
        /// </summary>
        /// <param name="cert">Сертификат, X501Name (Subject или Issuer) которого нужно разобрать</param>
        /// <param name="info">Информация о каком X501Name нужно получить (VCERT_CERT_INFO_SUBJECT или VCERT_CERT_INFO_ISSUER)</param>
        /// <returns></returns>
        public Crl ParseCrl(byte[] cert, uint info)
        {
            if (cert == null || cert.Length == 0)
            {
                throw new ArgumentNullException("cert");
            }

            VerifyObjectDisposed();
            VcertInterop.mem_blk_t blk;
            using (CopyToUnmanagedMemory(cert, out blk))
            {
                var crl = IntPtr.Zero;
                try
                {
                    // Follows ParseCertificate, except that the unmanaged buffer is sized for
                    // crl_t and read back as one. It is filled through VCERT_ParseCert with the
                    // caller's info selector and freed in finally.
                    crl = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VcertInterop.crl_t)));
                    ThrowIfFailed(interop.VCERT_ParseCert(handle, ref blk, info, crl), "VCERT_ParseCert");
                    var result = (VcertInterop.crl_t)Marshal.PtrToStructure(crl, typeof(VcertInterop.crl_t));
                    return new Crl(result);
                }
                finally
                {
                    if (crl != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(crl);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as AddCertificate, ending in VCERT_AddCRL. crl is checked before param, a
        /// false return from _Fill becomes ArgumentException, and the native add parameters are
        /// freed after the call.
        /// </summary>
        public void AddCrl(AddParameters param, byte[] crl)
        {
            if (crl == null || crl.Length == 0)
            {
                throw new ArgumentNullException("crl");
            }
            if (param == null)
            {
                throw new ArgumentNullException("param");
            }
            VerifyObjectDisposed();
            VcertInterop.add_param_t certParam;
            if (!param._Fill(out certParam))
            {
                throw new ArgumentException("Wrong parameters", "param");
            }
            VcertInterop.mem_blk_t certBlk;
            using (CopyToUnmanagedMemory(crl, out certBlk))
            {
                try
                {
                    ThrowIfFailed(interop.VCERT_AddCRL(handle, ref certParam, ref certBlk), "VCERT_AddCRL");
                }
                finally
                {
                    AddParameters._Free(ref certParam);
                }
            }
        }

        public Pkcs7InfoResult Pkcs7InfoMem(byte[] pkcs7)
        {
            if (pkcs7 == null || pkcs7.Length == 0)
            {
                throw new ArgumentNullException("pkcs7");
            }
            VerifyObjectDisposed();
            VcertInterop.mem_blk_t inputBlk;
            using (CopyToUnmanagedMemory(pkcs7, out inputBlk))
            {
                var resultPtr = IntPtr.Zero;
                try
                {
                    var pkcs7Info = new VcertInterop.pkcs7_info_t();
                    resultPtr = Marshal.AllocHGlobal(Marshal.SizeOf(pkcs7Info));
                    // The pkcs7_info_t is zero-initialized in unmanaged memory for the toolkit to
                    // fill. Pkcs7InfoResult is built from the copy before finally hands the
                    // structure to VCERT_FreePkcs7Info and then frees the memory itself.
                    Marshal.StructureToPtr(pkcs7Info, resultPtr, false);
                    ThrowIfFailed(interop.VCERT_GetPkcs7InfoMem(handle, ref inputBlk, resultPtr), "VCERT_GetPkcs7InfoMem");
                    var result = (VcertInterop.pkcs7_info_t)Marshal.PtrToStructure(resultPtr,
                        typeof(VcertInterop.pkcs7_info_t));
                    return new Pkcs7InfoResult(ref result);
                }
                finally
                {
                    interop.VCERT_FreePkcs7Info(handle, resultPtr);
                    if (resultPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(resultPtr);
                    }
                }
            }
        }

        public byte[] CreatePkcsRequest()
        {
            VerifyObjectDisposed();
            var param = new VcertInterop.export_param_t() { flag = 0x104 }; //VCERT_EXP_FLAG_CACHE_ONLY | VCERT_EXP_FLAG_REQ_ADMIN
            var block = new VcertInterop.mem_blk_t();
            try
            {
                // The exported request comes back as a toolkit block, which is copied out and
                // released in finally.
                ThrowIfFailed(interop.VCERT_ExportMem(handle, ref param, ref block), "VCERT_ExportMem");
                return CopyFromUnmanagedMemory(ref block);
            }
            finally
            {
                ReleaseVCertMemory(ref block);
            }
        }        
        
        /// <summary>
        /// Создает запрос к УЦ, оформленный в виде XML-документа.
        /// </summary>
        /// <param name="certificate">Сертификат, для которого будет сгенерирован запрос</param>
        /// <returns>Создает объект <see cref="XmlRequest">XmlRequest</see></returns>
        /// <remarks>Результат метода <see cref="CreateXmlRequest">CreateXmlRequest</see> необходимо сохранить в XML-файл с кодировкой UTF-8</remarks>
        public XmlRequest CreateXmlRequest(Certificate certificate)
        {
            // Only the key identifier and serial number of the given certificate go into certInfo.
            // The request bytes are copied out and wrapped in XmlRequest before the block is
            // released.
            var certInfo = new VcertInterop.certificate_t
            {
                keyId = certificate.KeyIdentifier,
                serialNumber = certificate.SerialNumber,
            };
            var block = new VcertInterop.mem_blk_t();
            try
            {
                ThrowIfFailed(interop.VCERT_CreateXmlRequest(handle, 0 /*reserved*/, ref certInfo, out block), "VCERT_CreateXmlRequest");
                var data = CopyFromUnmanagedMemory(ref block);
                return new XmlRequest(data);
            }
            finally
            {
                ReleaseVCertMemory(ref block);
            }
        }

        #endregion
        /// <summary>
        /// interop and handle are fixed at construction and shared by every instance method.
        /// Dispose passes this same handle to VCERT_Uninitialize.
        /// </summary>
        private readonly VcertInterop interop;
        private readonly IntPtr handle;
        /// <summary>
        /// Set only after a successful uninitialize; VerifyObjectDisposed reads it.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Sets the stream read size and the output slice size, and is the starting buffer size in
        /// DecryptStream.
        /// </summary>
        public const int STREAM_CHUNK_SIZE = 0x1000; //4096
        /// <summary>
        /// Growth limit for the DecryptStream init buffer. The check uses greater-than, so a buffer
        /// equal to this value is still doubled once more.
        /// </summary>
        public const int MAX_STREAM_CHUNK_SIZE = 0x8000000; //128M
    }
}
