using System;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro {
	/// <summary>
	/// Struttura dati contenente parametri opzionali per la richiesta di verifica o estrazione di firme
	/// </summary>
	public class VerifyParameters {
		/// <summary>
		/// Fixed at construction, so callers fill this collection through Ekus or
		/// AddExtendedKeyUsage and never replace it.
		/// </summary>
		readonly ExtendedKeyUsageCollection ekus;
		readonly PolicyCollection policies;
		ExtensionCollection exts;
		VerifyFlags flags;
		KeyUsageExtension keyUsage;
		int minSigns;
		int signToDelete;

		/// <summary>
		/// Inizializza la struttura
		/// </summary>
		public VerifyParameters() {
			Pkcs7 = false;
			flags = VerifyFlags.NoFlag;
			Detached = false;
			DeleteSignature = false;
			// Starts with no key usage bits set, so an unconfigured instance asks the engine to
			// check no key usage.
			keyUsage = new KeyUsageExtension(0);
			policies = new PolicyCollection();
			ekus = new ExtendedKeyUsageCollection();
			exts = new ExtensionCollection();
			// A value of -1 is the default when SignToDelete is never set; it is passed unchanged
			// to the native nSignToDelete field.
			signToDelete = -1;
			minSigns = 0;
		}

		/// <summary>
		/// Ottiene gli EKU di certificato da controllare nel percorso di certificazione
		/// </summary>
		public ExtendedKeyUsageCollection Ekus {
			get { return ekus; }
		}

		/// <summary>
		/// Ottiene se i dati sono PKCS#7 (DER)
		/// </summary>
		public bool Pkcs7 { get; set; }
		/// <summary>
		/// Ottiene o imposta flag di estrazione o processamento della firma
		/// </summary>
		public VerifyFlags Flags { set { flags = value; } }
		/// <summary>
		/// Ottiene o imposta se i dati sono detached
		/// </summary>
		public bool Detached { get; set; }
		/// <summary>
		/// Ottiene o imposta se cancellare la firma dalla struttura dati passata
		/// </summary>
		public bool DeleteSignature { get; set; }
		/// <summary>
		/// Ottiene o imposta il numero di firma da cancellare
		/// </summary>
		public int SignToDelete { set { signToDelete = value; } }
		/// <summary>
		/// Ottiene o imposta il numero minimo di firme che devono essere presenti nella struttura
		/// </summary>
		public int MinimumSignNumber { set { minSigns = value; } }

		/// <summary>
		/// Ottiene o imposta gli usi della chiave pubblica da checkare
		/// </summary>
		public KeyUsages KeyUsage {
			// Recreates the extension if it is null, so the getter and setter never dereference a
			// null field.
			get { if (keyUsage == null) keyUsage = new KeyUsageExtension(0); return keyUsage.Value; }
			set { if (keyUsage == null) keyUsage = new KeyUsageExtension(0); keyUsage.Value = value; }
		}

		/// <summary>
		/// Aggiunge un identificativo di policy di certificato da controllare nel percorso di certificazione
		/// </summary>
		/// <param name="pol">Policy da controllare, rappresentato come codice OID in formato stringa</param>
		public void AddPolicy(string pol) {
			// Null is rejected here, while AddExtendedKeyUsage passes its argument straight to
			// ExtendedKeyUsage unchecked.
			if (pol == null) throw new ArgumentNullException("pol");
			policies.Add(new Policy(pol));
		}

		/// <summary>
		/// Aggiunge un EKU di certificato da controllare nel percorso di certificazione
		/// </summary>
		/// <param name="eku">EKU da controllare, rappresentato come codice OID in formato stringa</param>
		public void AddExtendedKeyUsage(string eku) {
			ekus.Add(new ExtendedKeyUsage(eku));
		}

		/// <summary>
		/// Builds the native structure. The policy and EKU arrays come from _Get, and the caller
		/// must release them with _Free after the native call. The method always returns true.
		/// </summary>
		internal bool _Fill(
			out VcertInterop.verify_param_t param)
		{
			param.flag = 0;
			if (Detached) param.flag |= (uint)VcertInterop.VerifyParameterFlags.Detached;
			if (DeleteSignature) param.flag |= (uint)VcertInterop.VerifyParameterFlags.DeleteSignature;
			if ((flags & VerifyFlags.VerifyKeyUsage) != 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.VerifyKeyUsage;
			// The policy flag is sent only when policies exist. VerifyPolicy with an empty list
			// turns the check off instead of sending a zero-length array.
			if ((flags & VerifyFlags.VerifyPolicy) != 0 && policies.Count > 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.VerifyPolicy;
			// Same rule for EKUs: the flag is sent only when at least one EKU was added.
			if ((flags & VerifyFlags.VerifyExtendedKeyUsage) != 0 && ekus.Count > 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.VerifyExtKeyUsage;
			if ((flags & VerifyFlags.VerifyMinimumSigns) != 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.VerifyMinSigns;
			if ((flags & VerifyFlags.NoCrlCheck) != 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.NoCrlCheck;
			if ((flags & VerifyFlags.NoTimeCheck) != 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.NoTimeCheck;
			if ((flags & VerifyFlags.NoCacheCertificate) != 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.NoCacheCertificate;
			if ((flags & VerifyFlags.UseRevocationTime) != 0) param.flag |= (uint)VcertInterop.VerifyParameterFlags.UseRevocationTime;

			param.keyUsage = keyUsage._Get();
			param.policyNum = policies.Count;
			param.policies = policies._Get();
			param.extkeyusageNum = ekus.Count;
			param.extKeyUsage = ekus._Get();
			// Extensions are never passed, even though the exts field is initialised.
			param.extensionNum = 0;
			param.extensions = IntPtr.Zero;
			param.nSignToDelete = signToDelete;
			param.minsigns = minSigns;
			// The info mask is fixed and does not depend on any property.
			param.info = (uint)VcertInterop.FIELD_ALL;
			param.mycert = IntPtr.Zero;

			return true;
		}

		/// <summary>
		/// The counts are zeroed and the pointers cleared after freeing, so a second call on the
		/// same structure skips both frees.
		/// </summary>
		internal static void _Free(ref VcertInterop.verify_param_t param) {
			if (param.policyNum > 0) {
				PolicyCollection._Free(param.policyNum, param.policies);
			}
			param.policyNum = 0;
			param.policies = IntPtr.Zero;
			if (param.extkeyusageNum > 0) {
				ExtendedKeyUsageCollection._Free(param.extkeyusageNum, param.extKeyUsage);
			}
			param.extkeyusageNum = 0;
			param.extKeyUsage = IntPtr.Zero;
			CertificateId._Free(param.mycert);
		}
	}
}
