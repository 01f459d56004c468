using System;
using System.Runtime.InteropServices;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro {
	/// <summary>
	/// Struttura dati per parametri di verifica di percorso di certificazione
	/// </summary>
	public class VerifyPolicyParameters {
		readonly ExtendedKeyUsageCollection ekus;
		readonly PolicyCollection policies;
		int checktime;
		VerifyPolicyFlags flags;
		KeyUsageExtension keyUsage;

		/// <summary>
		/// Inizializza la struttura
		/// </summary>
		public VerifyPolicyParameters() {
			flags = VerifyPolicyFlags.NoFlag;
			NoTimeCheck = false;
			checktime = 0;
			keyUsage = new KeyUsageExtension(0);
			ekus = new ExtendedKeyUsageCollection();
			policies = new PolicyCollection();
		}

		/// <summary>
		/// Ottiene o imposta se non valutare la data nei controlli sul percorso di certificazione
		/// </summary>
		public bool NoTimeCheck { get; set; }

		/// <summary>
		/// Ottiene o imposta flag di verifica
		/// </summary>
		public VerifyPolicyFlags Flags { set { flags = value; } }

		/// <summary>
		/// Ottiene o imposta la data di verifica
		/// </summary>
		public int CheckTime { set { checktime = value; } }

		/// <summary>
		/// Ottiene o imposta l'utilizzo di chiave da controllare nel percorso di certificazione
		/// </summary>
		public KeyUsages KeyUsage {
			get { if (keyUsage == null) keyUsage = new KeyUsageExtension(0); return keyUsage.Value; }
			set { if (keyUsage == null) keyUsage = new KeyUsageExtension(0); keyUsage.Value = value; }
		}

		/// <summary>
		/// Aggiunge un identificativo di policy di certificato da controllare nel percorso di certificazione
		/// </summary>
		/// <param name="pol">Policy da controllare, rappresentato come codice OID in formato stringa</param>
		public void AddPolicy(string pol) {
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

		internal bool _Fill(ref VcertInterop.verify_policy_param_t param) {
			// The native side receives the structure's own marshalled size, so this must be set
			// before the call and stay in step with the struct layout.
			param.size = Marshal.SizeOf(param);
			// The value stored through Flags, with NoTimeCheck added when it is set.
			param.flag = (uint)flags;
			if (NoTimeCheck) param.flag |= (uint)VcertInterop.VerifyPolicyParameterFlags.NoTimeCheck;

			// The policy and EKU buffers allocated here belong to param until _Free releases them.
			param.keyUsage = keyUsage._Get();
			param.policy_num = policies.Count;
			param.policies = policies._Get();
			param.eku_num = ekus.Count;
			param.extkeyusages = ekus._Get();
			// Passed unchanged; zero when CheckTime was never set.
			param.check_time = checktime;
			param.mycert = IntPtr.Zero;

			return true;
		}

		/// <summary>
		/// The counts are reset so that repeated calls never free the same buffers twice. The
		/// mycert field is freed whatever its value; _Fill always sets it to IntPtr.Zero.
		/// </summary>
		internal static void _Free(ref VcertInterop.verify_policy_param_t param) {
			if (param.policy_num > 0) {
				PolicyCollection._Free(param.policy_num, param.policies);
			}
			param.policy_num = 0;
			param.policies = IntPtr.Zero;
			if (param.eku_num > 0) {
				ExtendedKeyUsageCollection._Free(param.eku_num, param.extkeyusages);
			}
			param.eku_num = 0;
			param.extkeyusages = IntPtr.Zero;
			CertificateId._Free(param.mycert);
		}
	}
}
