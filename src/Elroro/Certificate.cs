/*
 * Converts certificate data between managed objects and native interop structures, in both
 * directions. Each `AlternativeName` and `Certificate` can be built from either of two struct
 * shapes: one whose strings the runtime marshals (`altname_t`, `certificate_t`), and one whose
 * strings are raw ANSI pointers read here (`altname_tt`, `certificate_tt`). Going the other way,
 * `Certificate._Fill` writes a `certificate_t` and allocates unmanaged buffers.
 * `Certificate._Free` must then be called on that same struct to release those buffers and the
 * policy and extended key usage arrays. A `fields` bitmask records which parts of a certificate
 * hold data.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CYRIBEX.Crypto.Elroro.Interop;
namespace CYRIBEX.Crypto.Elroro {
	/// <summary>
	/// Holds the string components of an alternative name. A null member means the component is
	/// absent, and `_IsSpecified` treats an empty string the same way.
	/// </summary>
	public class AlternativeName {
		public AlternativeName() {
		}
		/// <summary>
		/// Builds from the struct whose string members the runtime has already marshalled to
		/// managed strings.
		/// </summary>
		internal AlternativeName(ref VcertInterop.altname_t altName) : this() {
			this._Set(ref altName);
		}
		/// <summary>
		/// Builds from the struct whose members are pointers to native ANSI strings.
		/// </summary>
		internal AlternativeName(ref VcertInterop.altname_tt altName) : this() {
			this._Set(ref altName);
		}
		public string EmailAddress {
			get {
				return this.emailAddress;
			}
			set {
				this.emailAddress = value;
			}
		}
		public string DNS {
			get {
				return this.dns;
			}
			set {
				this.dns = value;
			}
		}
		public string URI {
			get {
				return this.uri;
			}
			set {
				this.uri = value;
			}
		}
		public string IPAddress {
			get {
				return this.ip;
			}
			set {
				this.ip = value;
			}
		}
		public string OrganizationName {
			get {
				return this.organizationName;
			}
			set {
				this.organizationName = value;
			}
		}
		public string RegistredAddress {
			get {
				return this.registredAddress;
			}
			set {
				this.registredAddress = value;
			}
		}
		public string Surname {
			get {
				return this.surname;
			}
			set {
				this.surname = value;
			}
		}
		public string BusinessCategory {
			get {
				return this.businessCategory;
			}
			set {
				this.businessCategory = value;
			}
		}
		public string TelephoneNumber {
			get {
				return this.telephoneNumber;
			}
			set {
				this.telephoneNumber = value;
			}
		}
		public string Description {
			get {
				return this.description;
			}
			set {
				this.description = value;
			}
		}
		public string AccountNumber {
			get {
				return this.accountNumber;
			}
			set {
				this.accountNumber = value;
			}
		}
		public string BankId {
			get {
				return this.bankId;
			}
			set {
				this.bankId = value;
			}
		}
		public string PhysicalDelivery {
			get {
				return this.physicalDelivery;
			}
			set {
				this.physicalDelivery = value;
			}
		}
		public string ExchangeAddress {
			get {
				return this.exchangeAddress;
			}
			set {
				this.exchangeAddress = value;
			}
		}
		public string NotesAddress {
			get {
				return this.notesAddress;
			}
			set {
				this.notesAddress = value;
			}
		}
		/// <summary>
		/// Copies only the members that are non-null, so any component missing from `altName` keeps
		/// its current value. When called from a constructor, that value is still null.
		/// </summary>
		internal void _Set(ref VcertInterop.altname_t altName) {
			if (altName.emailAddress != null)
				this.emailAddress = altName.emailAddress;
			if (altName.DNS != null)
				this.dns = altName.DNS;
			if (altName.URI != null)
				this.uri = altName.URI;
			if (altName.IP != null)
				this.ip = altName.IP;
			if (altName.organizationName != null)
				this.organizationName = altName.organizationName;
			if (altName.registredAddress != null)
				this.registredAddress = altName.registredAddress;
			if (altName.surname != null)
				this.surname = altName.surname;
			if (altName.businessCategory != null)
				this.businessCategory = altName.businessCategory;
			if (altName.telephoneNumber != null)
				this.telephoneNumber = altName.telephoneNumber;
			if (altName.description != null)
				this.description = altName.description;
			if (altName.accountNumber != null)
				this.accountNumber = altName.accountNumber;
			if (altName.bankId != null)
				this.bankId = altName.bankId;
			if (altName.physicalDelivery != null)
				this.physicalDelivery = altName.physicalDelivery;
			if (altName.exchangeAddress != null)
				this.exchangeAddress = altName.exchangeAddress;
			if (altName.notesAddress != null)
				this.notesAddress = altName.notesAddress;
		}
		/// <summary>
		/// A zero pointer marks an absent component. `Marshal.PtrToStringAnsi` reads up to the
		/// terminating null and produces a new managed string, so nothing here keeps or frees the
		/// native pointer.
		/// </summary>
		internal void _Set(ref VcertInterop.altname_tt altName) {
			if (IntPtr.Zero != altName.emailAddress)
				this.emailAddress = Marshal.PtrToStringAnsi(altName.emailAddress);
			if (IntPtr.Zero != altName.DNS)
				this.dns = Marshal.PtrToStringAnsi(altName.DNS);
			if (IntPtr.Zero != altName.URI)
				this.uri = Marshal.PtrToStringAnsi(altName.URI);
			if (IntPtr.Zero != altName.IP)
				this.ip = Marshal.PtrToStringAnsi(altName.IP);
			if (IntPtr.Zero != altName.organizationName)
				this.organizationName = Marshal.PtrToStringAnsi(altName.organizationName);
			if (IntPtr.Zero != altName.registredAddress)
				this.registredAddress = Marshal.PtrToStringAnsi(altName.registredAddress);
			if (IntPtr.Zero != altName.surname)
				this.surname = Marshal.PtrToStringAnsi(altName.surname);
			if (IntPtr.Zero != altName.businessCategory)
				this.businessCategory = Marshal.PtrToStringAnsi(altName.businessCategory);
			if (IntPtr.Zero != altName.telephoneNumber)
				this.telephoneNumber = Marshal.PtrToStringAnsi(altName.telephoneNumber);
			if (IntPtr.Zero != altName.description)
				this.description = Marshal.PtrToStringAnsi(altName.description);
			if (IntPtr.Zero != altName.accountNumber)
				this.accountNumber = Marshal.PtrToStringAnsi(altName.accountNumber);
			if (IntPtr.Zero != altName.bankId)
				this.bankId = Marshal.PtrToStringAnsi(altName.bankId);
			if (IntPtr.Zero != altName.physicalDelivery)
				this.physicalDelivery = Marshal.PtrToStringAnsi(altName.physicalDelivery);
			if (IntPtr.Zero != altName.exchangeAddress)
				this.exchangeAddress = Marshal.PtrToStringAnsi(altName.exchangeAddress);
			if (IntPtr.Zero != altName.notesAddress)
				this.notesAddress = Marshal.PtrToStringAnsi(altName.notesAddress);
		}
		/// <summary>
		/// Writes every member unconditionally, null ones included, so a null clears whatever the
		/// target struct held. It returns true in every case.
		/// </summary>
		internal bool _Fill(ref VcertInterop.altname_t altName) {
			altName.emailAddress = this.emailAddress;
			altName.DNS = this.dns;
			altName.URI = this.uri;
			altName.IP = this.ip;
			altName.organizationName = this.organizationName;
			altName.registredAddress = this.registredAddress;
			altName.surname = this.surname;
			altName.businessCategory = this.businessCategory;
			altName.telephoneNumber = this.telephoneNumber;
			altName.description = this.description;
			altName.accountNumber = this.accountNumber;
			altName.bankId = this.bankId;
			altName.physicalDelivery = this.physicalDelivery;
			altName.exchangeAddress = this.exchangeAddress;
			altName.notesAddress = this.notesAddress;
			return true;
		}
		/// <summary>
		/// Returns true as soon as any one of the fifteen components is non-null and non-empty. An
		/// object with only empty strings counts as unspecified, so `Certificate._CalculateFields`
		/// leaves its alternative-name bit clear.
		/// </summary>
		internal bool _IsSpecified() {
			return !(
				String.IsNullOrEmpty(this.emailAddress) &&
				String.IsNullOrEmpty(this.dns) &&
				String.IsNullOrEmpty(this.uri) &&
				String.IsNullOrEmpty(this.ip) &&
				String.IsNullOrEmpty(this.organizationName) &&
				String.IsNullOrEmpty(this.registredAddress) &&
				String.IsNullOrEmpty(this.surname) && 
				String.IsNullOrEmpty(this.businessCategory) &&
				String.IsNullOrEmpty(this.telephoneNumber) &&
				String.IsNullOrEmpty(this.description) &&
				String.IsNullOrEmpty(this.accountNumber) &&
				String.IsNullOrEmpty(this.bankId) &&
				String.IsNullOrEmpty(this.physicalDelivery) &&
				String.IsNullOrEmpty(this.exchangeAddress) &&
				(this.notesAddress == null || this.notesAddress.Length == 0)
				);
		}
		/// <summary>
		/// Backing fields for the public properties. Each one is null until it is set or read from
		/// a native struct.
		/// </summary>
		string emailAddress;
		string dns;
		string uri;
		string ip;
		string organizationName;
		string registredAddress;
		string surname;
		string businessCategory;
		string telephoneNumber;
		string description;
		string accountNumber;
		string bankId;
		string physicalDelivery;
		string exchangeAddress;
		string notesAddress;
	}
	/// <summary>
	/// Managed view of a certificate. The constructors read the native struct shapes, and the
	/// setters mark each assigned part in `fields`. `_Fill` and `_Free` move data into the native
	/// struct and release what `_Fill` allocated.
	/// </summary>
	public class Certificate {
		/// <summary>
		/// Starts with an empty flag mask and non-null alternative names and collections. `_Fill`
		/// calls into all of these without null checks, so it relies on that.
		/// </summary>
		public Certificate() {
			this.fields = 0;
			this.issuerAltName = new AlternativeName();
			this.subjectAltName = new AlternativeName();
			this.policies = new PolicyCollection();
			this.extKeyUsage = new ExtendedKeyUsageCollection();
			this.extensions = new ExtensionCollection();
		}
		/// <summary>
		/// Copies the managed strings only when they are present. It converts the native time
		/// values, then reads the policy and extended key usage arrays from native memory, copies
		/// the encoded certificate and hash bytes, and finally takes the native flag mask as is.
		/// </summary>
		internal Certificate(VcertInterop.certificate_t cert) : this() {
			if (cert.issuer != null) {
				this.issuer = cert.issuer;
			}
			if (cert.serialNumber != null) {
				this.serialNumber = cert.serialNumber;
			}
			if (cert.subject != null) {
				this.subject = cert.subject;
			}
			if (cert.algorithm != null) {
				this.algorithm = cert.algorithm;
			}
			// Time values are always converted. A date left at `DateTime.MinValue` is what `_Fill`
			// and `_CalculateFields` later treat as not set.
			this.notBefore = VcertInterop.Time_T2DateTime(cert.notBefore);
			this.notAfter = VcertInterop.Time_T2DateTime(cert.notAfter);
			this.keyUsage = new KeyUsageExtension(cert.keyUsage);
			this.notBeforePrivate = VcertInterop.Time_T2DateTime(cert.notBeforePrivate);
			this.notAfterPrivate = VcertInterop.Time_T2DateTime(cert.notAfterPrivate);
			this.issuerAltName = new AlternativeName(ref cert.issuerAltName);
			this.subjectAltName = new AlternativeName(ref cert.subjectAltName);
			if (cert.keyId != null) {
				this.keyId = cert.keyId;
			}
			// Reads `policyNum` consecutive `policy_t` records starting at `policies`. For
			// example, with a count of 3, records are read at offsets 0, one struct size, and two
			// struct sizes.
			if (cert.policyNum > 0) {
				IntPtr pol = cert.policies;
				for (int i=0; i < cert.policyNum; ++i) {
					VcertInterop.policy_t p = (VcertInterop.policy_t)Marshal.PtrToStructure(pol, typeof(VcertInterop.policy_t));
					this.policies.Add(new Policy(p));
					// Advances by the marshalled size of one `policy_t`, which is the stride of
					// the native array.
					pol += Marshal.SizeOf(p);
				}
			}
			if (cert.extkeyusageNum > 0) {
				IntPtr eku = cert.extKeyUsage;
				for(int i=0; i < cert.extkeyusageNum; ++i) {
					VcertInterop.extkeyusage_t e = (VcertInterop.extkeyusage_t)Marshal.PtrToStructure(eku, typeof(VcertInterop.extkeyusage_t));
					this.extKeyUsage.Add(new ExtendedKeyUsage(e));
					eku += Marshal.SizeOf(typeof(VcertInterop.extkeyusage_t));
				}
			}
			// The array is sized from `len` even when `data` is zero. A length of 20 with a null
			// pointer therefore gives 20 zero bytes, not a null array.
			if (cert.certEncoded.len > 0) {
				this.certEncoded = new byte[cert.certEncoded.len];
				if (cert.certEncoded.data != IntPtr.Zero) {
					Marshal.Copy(cert.certEncoded.data, this.certEncoded, 0, cert.certEncoded.len);
				}
			}
			if (cert.certHash.len > 0) {
				this.certHash = new byte[cert.certHash.len];
				if (cert.certHash.data != IntPtr.Zero) {
					Marshal.Copy(cert.certHash.data, this.certHash, 0, cert.certHash.len);
				}
			}
			// Assigned last, replacing the zero set by the chained constructor. The mask mirrors
			// the native struct, not what was copied here.
			this.fields = cert.fields;
		}
		/// <summary>
		/// Same steps as the other native constructor, except that each string comes from a native
		/// ANSI pointer and is read only when that pointer is non-zero.
		/// </summary>
		internal Certificate(VcertInterop.certificate_tt cert) : this() {
			if (IntPtr.Zero != cert.issuer) {
				this.issuer = Marshal.PtrToStringAnsi(cert.issuer);
			}
			if (IntPtr.Zero != cert.serialNumber) {
				this.serialNumber = Marshal.PtrToStringAnsi(cert.serialNumber);
			}
			if (IntPtr.Zero != cert.subject) {
				this.subject = Marshal.PtrToStringAnsi(cert.subject);
			}
			if (IntPtr.Zero != cert.algorithm) {
				this.algorithm = Marshal.PtrToStringAnsi(cert.algorithm);
			}
			this.notBefore = VcertInterop.Time_T2DateTime(cert.notBefore);
			this.notAfter = VcertInterop.Time_T2DateTime(cert.notAfter);
			this.keyUsage = new KeyUsageExtension(cert.keyUsage);
			this.notBeforePrivate = VcertInterop.Time_T2DateTime(cert.notBeforePrivate);
			this.notAfterPrivate = VcertInterop.Time_T2DateTime(cert.notAfterPrivate);
			this.issuerAltName = new AlternativeName(ref cert.issuerAltName);
			this.subjectAltName = new AlternativeName(ref cert.subjectAltName);
			if (IntPtr.Zero != cert.keyId) {
				this.keyId = Marshal.PtrToStringAnsi(cert.keyId);
			}
			if (cert.policyNum > 0) {
				IntPtr pol = cert.policies;
				for (int i=0; i < cert.policyNum; ++i) {
					VcertInterop.policy_t p = (VcertInterop.policy_t)Marshal.PtrToStructure(pol, typeof(VcertInterop.policy_t));
					this.policies.Add(new Policy(p));
					pol += Marshal.SizeOf(p);
				}
			}
			if (cert.extkeyusageNum > 0) {
				IntPtr eku = cert.extKeyUsage;
				for(int i=0; i < cert.extkeyusageNum; ++i) {
					VcertInterop.extkeyusage_t e = (VcertInterop.extkeyusage_t)Marshal.PtrToStructure(eku, typeof(VcertInterop.extkeyusage_t));
					this.extKeyUsage.Add(new ExtendedKeyUsage(e));
					eku += Marshal.SizeOf(typeof(VcertInterop.extkeyusage_t));
				}
			}
			if (cert.certEncoded.len > 0) {
				this.certEncoded = new byte[cert.certEncoded.len];
				if (cert.certEncoded.data != IntPtr.Zero) {
					Marshal.Copy(cert.certEncoded.data, this.certEncoded, 0, cert.certEncoded.len);
				}
			}
			if (cert.certHash.len > 0) {
				this.certHash = new byte[cert.certHash.len];
				if (cert.certHash.data != IntPtr.Zero) {
					Marshal.Copy(cert.certHash.data, this.certHash, 0, cert.certHash.len);
				}
			}
			this.fields = cert.fields;
		}
		/// <summary>
		/// This setter and the others that follow reject null and OR their own bit into `fields`.
		/// Clearing a part never removes its bit.
		/// </summary>
		public string Issuer {
			get {
				return this.issuer;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("Issuer");
				this.issuer = value;
				this.fields |= Certificate.VCERT_CERT_ISSUER;
			}
		}
		public string SerialNumber {
			get {
				return this.serialNumber;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("SerialNumber");
				this.serialNumber = value;
				this.fields |= Certificate.VCERT_CERT_SERIALNUMBER;
			}
		}
		public string Subject {
			get {
				return this.subject;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("Subject");
				this.subject = value;
				this.fields |= Certificate.VCERT_CERT_SUBJECT;
			}
		}
		public string Algorithm {
			get {
				return this.algorithm;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("Algorithm");
				this.algorithm = value;
				this.fields |= Certificate.VCERT_CERT_ALGORITHM;
			}
		}
		public DateTime NotBefore {
			get {
				return this.notBefore;
			}
			set {
				if (value < DateTime.MinValue || value > DateTime.MaxValue)
					throw new ArgumentNullException("NotBefore");
				this.notBefore = value;
				this.fields |= Certificate.VCERT_CERT_TIME_PUB;
			}
		}
		public DateTime NotAfter {
			get {
				return this.notAfter;
			}
			set {
				if (value < DateTime.MinValue || value > DateTime.MaxValue)
					throw new ArgumentNullException("NotAfter");
				this.notAfter = value;
				this.fields |= Certificate.VCERT_CERT_TIME_VALIDITY;
			}
		}
		/// <summary>
		/// When `keyUsage` is null, the getter creates a value of 0 and caches it, without setting
		/// the key-usage bit.
		/// </summary>
		public KeyUsageExtension KeyUsage {
			get {
				if (keyUsage == null)
					keyUsage = new KeyUsageExtension(0);
				return keyUsage;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("KeyUsage");
				this.keyUsage = value;
				this.fields |= Certificate.VCERT_CERT_KEY_USAGE;
			}
		}
		public DateTime NotBeforePrivate {
			get {
				return this.notBeforePrivate;
			}
			set {
				if (value < DateTime.MinValue || value > DateTime.MaxValue)
					throw new ArgumentNullException("NotBeforePrivate");
				this.notBeforePrivate = value;
				this.fields |= Certificate.VCERT_CERT_TIME_PRV;
			}
		}
		public DateTime NotAfterPrivate {
			get {
				return this.notAfterPrivate;
			}
			set {
				if (value < DateTime.MinValue || value > DateTime.MaxValue)
					throw new ArgumentNullException("NotAfterPrivate");
				this.notAfterPrivate = value;
				this.fields |= Certificate.VCERT_CERT_TIME_PRV2;
			}
		}
		public AlternativeName IssuerAlternativeName {
			get {
				return this.issuerAltName;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("IssuerAlternativeName");
				this.issuerAltName = value;
				this.fields |= Certificate.VCERT_CERT_ISSALTNAME;
			}
		}
		public AlternativeName SubjectAlternativeName {
			get {
				return this.subjectAltName;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("SubjectAlternativeName");
				this.subjectAltName = value;
				this.fields |= Certificate.VCERT_CERT_SUBJALTNAME;
			}
		}
		public string KeyIdentifier {
			get {
				return this.keyId;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("KeyIdentifier");
				this.keyId = value;
				this.fields |= Certificate.VCERT_CERT_KEYID;
			}
		}
		public PolicyCollection Policies {
			get {
				return this.policies;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("Policies");
				this.policies = value;
				this.fields |= Certificate.VCERT_CERT_POLICIES;
			}
		}
		public ExtendedKeyUsageCollection ExtendedKeyUsage {
			get {
				return this.extKeyUsage;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("ExtendedKeyUsage");
				this.extKeyUsage = value;
				this.fields |= Certificate.VCERT_CERT_EXTKEYUSAGE;
			}
		}
		public ExtensionCollection Extensions {
			get {
				return this.extensions;
			}
			set {
				if (value == null)
					throw new ArgumentNullException("Extensions");
				this.extensions = value;
				this.fields |= Certificate.VCERT_CERT_EXPORT_RAW_EXTENSIONS;
			}
		}
		/// <summary>
		/// Both accessors clone the array, so callers cannot change the stored bytes through a
		/// reference they hold.
		/// </summary>
		public byte[] EncodedCertificate {
			get {
				if (this.certEncoded == null) return null;
				return (byte[])this.certEncoded.Clone();
			}
			set {
				if (value == null)
					throw new ArgumentNullException("EncodedCertificate");
				this.certEncoded = (byte[])value.Clone();
				this.fields |= Certificate.VCERT_CERT_ENCODED;
			}
		}
		public byte[] CertificateHash {
			get {
				if (this.certHash == null) return null;
				return (byte[])this.certHash.Clone();
			}
			set {
				if (value == null)
					throw new ArgumentNullException("CertificateHash");
				this.certHash = (byte[])value.Clone();
				this.fields |= Certificate.VCERT_CERT_HASH;
			}
		}
		/// <summary>
		/// Checks the public-key validity window against `DateTime.UtcNow` using `WasTimeValid`.
		/// </summary>
		public bool IsTimeValid {
			get {
				return this.WasTimeValid(DateTime.UtcNow);
			}
		}
		/// <summary>
		/// Checks the second window (`NotBeforePrivate`/`NotAfterPrivate`) against
		/// `DateTime.UtcNow` using `WasTimeValidPrivate`.
		/// </summary>
		public bool IsTimeValidPrivate {
			get {
				return this.WasTimeValidPrivate(DateTime.UtcNow);
			}
		}
		/// <summary>
		/// Builds the flag mask from the current content, not from the bits the setters
		/// accumulated. For example, with issuer "CN=A", serial "01", and all else empty or
		/// default, the result is 2 | 1 = 3. Extensions never add a bit here.
		/// </summary>
		internal uint _CalculateFields() {
			uint ret = 0;
			if (!String.IsNullOrEmpty(issuer)) ret |= VCERT_CERT_ISSUER;
			if (!String.IsNullOrEmpty(serialNumber)) ret |= VCERT_CERT_SERIALNUMBER;
			if (!String.IsNullOrEmpty(subject)) ret |= VCERT_CERT_SUBJECT;
			if (notBefore != DateTime.MinValue) ret |= VCERT_CERT_TIME_PUB;
			if (notAfter != DateTime.MinValue) ret |= VCERT_CERT_TIME_VALIDITY;
			if (keyUsage != null && keyUsage.Value != 0) ret |= VCERT_CERT_KEY_USAGE;
			if (issuerAltName != null && issuerAltName._IsSpecified()) ret |= VCERT_CERT_ISSALTNAME;
			if (subjectAltName != null && subjectAltName._IsSpecified()) ret |= VCERT_CERT_SUBJALTNAME;
			if (notBeforePrivate != DateTime.MinValue) ret |= VCERT_CERT_TIME_PRV;
			if (notAfterPrivate != DateTime.MinValue) ret |= VCERT_CERT_TIME_PRV2;
			if (!String.IsNullOrEmpty(keyId)) ret |= VCERT_CERT_KEYID;
			if (!String.IsNullOrEmpty(algorithm)) ret |= VCERT_CERT_ALGORITHM;
			if (extKeyUsage != null && extKeyUsage.Count > 0) ret |= VCERT_CERT_EXTKEYUSAGE;
			if (policies != null && policies.Count > 0) ret |= VCERT_CERT_POLICIES;
			if (certEncoded != null && certEncoded.Length > 0) ret |= VCERT_CERT_ENCODED;
			if (certHash != null && certHash.Length > 0) ret |= VCERT_CERT_HASH;
			return ret;
		}
		/// <summary>
		/// Produces a native struct for a call into the interop layer. The caller owns the
		/// unmanaged memory this allocates, and must release it with `_Free` on the same struct
		/// once the native side no longer needs it.
		/// </summary>
		internal bool _Fill(ref VcertInterop.certificate_t cert) {
			// Uses the recomputed mask, so `fields` bits set by the setters have no effect here.
			cert.fields = this._CalculateFields();
			cert.issuer = this.issuer;
			cert.serialNumber = this.serialNumber;
			cert.subject = this.subject;
			cert.algorithm = this.algorithm;
			// A date still at `DateTime.MinValue` is skipped, leaving whatever time value the
			// struct already held.
			if (notBefore != DateTime.MinValue)
			{
				cert.notBefore = VcertInterop.DateTime2Time_T(notBefore);
			}
			if (notAfter != DateTime.MinValue)
			{
				cert.notAfter = VcertInterop.DateTime2Time_T(notAfter);
			}
			cert.keyUsage = (keyUsage == null) ? 0 : keyUsage._Get();
			if (notBeforePrivate != DateTime.MinValue)
			{
				cert.notBeforePrivate = VcertInterop.DateTime2Time_T(notBeforePrivate);
			}
			if (notAfterPrivate != DateTime.MinValue)
			{
				cert.notAfterPrivate = VcertInterop.DateTime2Time_T(notAfterPrivate);
			}
			// Copies every alternative-name component, including absent ones as null.
			issuerAltName._Fill(ref cert.issuerAltName);
			subjectAltName._Fill(ref cert.subjectAltName);
			cert.keyId = this.keyId;
			// policies
			cert.policyNum = policies.Count;
			cert.policies = policies._Get();
			// extensions
			cert.extensionNum = 0;
			cert.extensions = IntPtr.Zero;
			// extended key usage
			cert.extkeyusageNum = extKeyUsage.Count;
			cert.extKeyUsage = extKeyUsage._Get();
			// certificates
			if (certEncoded != null && certEncoded.Length > 0) {
				cert.certEncoded.len = certEncoded.Length;
				cert.certEncoded.data = Marshal.AllocHGlobal(certEncoded.Length);
				Marshal.Copy(certEncoded, 0, cert.certEncoded.data, certEncoded.Length);
			} else {
				cert.certEncoded.len = 0;
				cert.certEncoded.data = IntPtr.Zero;
			}
			if (certHash != null && certHash.Length > 0) {
				cert.certHash.len = certHash.Length;
				cert.certHash.data = Marshal.AllocHGlobal(certHash.Length);
				Marshal.Copy(certHash, 0, cert.certHash.data, certHash.Length);
			} else {
				cert.certHash.len = 0;
				cert.certHash.data = IntPtr.Zero;
			}
			return true;
		}
		/// <summary>
		/// Frees the two byte buffers and the two native arrays that `_Fill` created, then zeroes
		/// each pointer and count. Calling it a second time on the same struct therefore finds
		/// nothing left to free in the byte buffers, and the collection frees get a count of zero.
		/// </summary>
		internal static void _Free(ref VcertInterop.certificate_t cert) {
			if (cert.certEncoded.data != IntPtr.Zero)
				Marshal.FreeHGlobal(cert.certEncoded.data);
			cert.certEncoded.data = IntPtr.Zero;
			cert.certEncoded.len = 0;
			if (cert.certHash.data != IntPtr.Zero)
				Marshal.FreeHGlobal(cert.certHash.data);
			cert.certHash.data = IntPtr.Zero;
			cert.certHash.len = 0;
			PolicyCollection._Free(cert.policyNum, cert.policies);
			cert.policyNum = 0;
			cert.policies = IntPtr.Zero;
			ExtendedKeyUsageCollection._Free(cert.extkeyusageNum, cert.extKeyUsage);
			cert.extkeyusageNum = 0;
			cert.extKeyUsage = IntPtr.Zero;
		}
		/// <summary>
		/// The window excludes its start and includes its end. An instant equal to `NotBefore`
		/// returns false, while one equal to `NotAfter` returns true.
		/// </summary>
		public bool WasTimeValid(DateTime instant) {
			return instant > NotBefore && instant <= NotAfter;
		}
		/// <summary>
		/// Same bounds as `WasTimeValid`, applied to the private-key window.
		/// </summary>
		public bool WasTimeValidPrivate(DateTime instant) {
			return instant > NotBeforePrivate && instant <= NotAfterPrivate;
		}
		/// <summary>
		/// Writes only the subject, issuer and serial number, one per line. A null value gives an
		/// empty text after its label.
		/// </summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Subject: {0}{1}", subject, Environment.NewLine);
			sb.AppendFormat("Issuer: {0}{1}", issuer, Environment.NewLine);
			sb.AppendFormat("Serial: {0}{1}", serialNumber, Environment.NewLine);
			return sb.ToString();
		}
		/// <summary>
		/// Single-bit flags for `fields` and `_CalculateFields`, combined with bitwise OR. Each
		/// value is a distinct power of two, so the parts can be tested independently.
		/// </summary>
		const uint VCERT_CERT_SERIALNUMBER = 1;
		const uint VCERT_CERT_ISSUER = 2;
		const uint VCERT_CERT_SUBJECT = 4;
		const uint VCERT_CERT_TIME_PUB = 32;
		const uint VCERT_CERT_TIME_VALIDITY = 64;
		const uint VCERT_CERT_KEY_USAGE = 128;
		const uint VCERT_CERT_ISSALTNAME = 256;
		const uint VCERT_CERT_SUBJALTNAME = 512;
		const uint VCERT_CERT_EXTKEYUSAGE = 1024;
		const uint VCERT_CERT_POLICIES = 2048;
		const uint VCERT_CERT_EXPORT_RAW_EXTENSIONS = 4096;
		const uint VCERT_CERT_TIME_PRV = 8192;
		const uint VCERT_CERT_TIME_PRV2 = 16384;
		const uint VCERT_CERT_KEYID = 32768;
		const uint VCERT_CERT_ENCODED = 65536;
		const uint VCERT_CERT_HASH = 131072;
		const uint VCERT_CERT_ALGORITHM = 262144;
		/// <summary>
		/// Bitmask of the parts that are set. It comes from the native struct or from the setters,
		/// and `_Fill` does not read it.
		/// </summary>
		uint fields;
		string algorithm;
		byte[] certEncoded;
		byte[] certHash;
		ExtendedKeyUsageCollection extKeyUsage;
		ExtensionCollection extensions;
		string issuer;
		AlternativeName issuerAltName;
		string keyId;
		KeyUsageExtension keyUsage;
		DateTime notAfter;
		DateTime notAfterPrivate;
		DateTime notBefore;
		DateTime notBeforePrivate;
		PolicyCollection policies;
		string serialNumber;
		string subject;
		AlternativeName subjectAltName;
	}
}
