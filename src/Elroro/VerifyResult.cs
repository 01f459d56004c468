/*
 * Turns native signature-status records into managed verification results. Each VerifyResult keeps
 * the raw status code and maps it to SignatureVerifyResult through _MapErrorToResult. It also asks
 * the native library for the error text, converts the time and wraps the signer certificate.
 * VerifyResultCollection builds its read-only list in one of two ways: by walking a native array
 * of sign_status_t records referenced by a verify_result_t, or from an already-marshalled
 * alt_sign_status_t array with an explicit count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro {
	/// <summary>
	/// Risultato di verifica firma
	/// </summary>
	public class VerifyResult {
		readonly Certificate certificate;
		readonly string description;
		readonly uint rawResult;
		readonly SignatureVerifyResult result;
		readonly DateTime time;

		/// <summary>
		/// The other constructors chain here first and then overwrite every field. An instance
		/// built only by this one reports GenericError, with a null description and certificate.
		/// </summary>
		internal VerifyResult() {
			result = SignatureVerifyResult.GenericError;
		}

		internal VerifyResult(VcertInterop interop, VcertInterop.sign_status_t st) : this() {
			rawResult = st.status;
			result = _MapErrorToResult(st.status);
			// Capacity and maximum capacity are both 512, and that same capacity is passed as the
			// buffer length, so the native call is told exactly how much room the builder has.
			StringBuilder sb = new StringBuilder(512, 512);
			interop.VCERT_GetErrorText(st.status, sb, (IntPtr)sb.Capacity);
			description = sb.ToString();
			// A time_t of zero means no time is available; DateTime.MinValue marks that case
			// instead of converting it to the 1970 epoch.
			time = st.time == 0 ? DateTime.MinValue : VcertInterop.Time_T2DateTime(st.time);
			// A null certificate pointer gives an empty Certificate rather than null, so
			// SignerCertificate is not null for results built here.
			certificate = st.cert != IntPtr.Zero ? new Certificate((VcertInterop.certificate_t)Marshal.PtrToStructure(st.cert, typeof(VcertInterop.certificate_t))) : new Certificate();
		}

    internal VerifyResult(VcertInterop interop, VcertInterop.alt_sign_status_t st)
      : this()
    {
      rawResult = st.status;
      result = _MapErrorToResult(st.status);
      StringBuilder sb = new StringBuilder(512, 512);
      interop.VCERT_GetErrorText(st.status, sb, (IntPtr)sb.Capacity);
      description = sb.ToString();
      time = st.time == 0 
        ? DateTime.MinValue 
        : VcertInterop.Time_T2DateTime(st.time);
      // Unlike the pointer-based status, this record carries the certificate inline, so it is
      // wrapped directly.
      certificate = new Certificate(st.cert);
    }

		/// <summary>
		/// Ottieni data di validazione
		/// </summary>
		public DateTime Time {
			get { return time; }
		}

		/// <summary>
		/// Ottieni stato grezzo di validazione
		/// </summary>
		public uint RawStatus {
			get { return rawResult; }
		}

		/// <summary>
		/// Ottiene lo stato di risultato del controllo della firma
		/// </summary>
		public SignatureVerifyResult Status {
			get { return result; }
		}

		/// <summary>
		/// Ottiene una descrizione dello stato di risultato del controllo della firma
		/// </summary>
		public string Description {
			get { return description; }
		}

		/// <summary>
		/// Ottiene il certificato del firmatario
		/// </summary>
		public Certificate SignerCertificate {
			get { return certificate; }
		}

		/// <summary>
		/// Any code not listed falls to GenericError. VERR_GENERIC_ERROR itself maps to
		/// VerifyError, not GenericError, so the two are distinct outcomes.
		/// </summary>
		internal static SignatureVerifyResult _MapErrorToResult(uint err) {
			switch (err) {
				case VcertInterop.VERR_NO_ERROR:
					return SignatureVerifyResult.VerifyOk;
				case VcertInterop.VERR_GENERIC_ERROR:
					return SignatureVerifyResult.VerifyError;
				case VcertInterop.VERR_VERIFY_FAILED:
					return SignatureVerifyResult.VerifyCertificateError;
				case VcertInterop.VERR_EXPIRED_CERT:
					return SignatureVerifyResult.CertificateExpired;
				case VcertInterop.VERR_INVALID_CERT:
					return SignatureVerifyResult.CertificateDamaged;
				case VcertInterop.VERR_REVOKED_CERT:
					return SignatureVerifyResult.CertificateRevoked;
				case VcertInterop.VERR_UNTRUSTED:
					return SignatureVerifyResult.CertificateUntrusted;
				case VcertInterop.VERR_CRL_MISSING:
					return SignatureVerifyResult.CrlMissing;
				case VcertInterop.VERR_INVALID_CRL:
					return SignatureVerifyResult.CrlDamaged;
				case VcertInterop.VERR_MISSING_CERTIFICATE:
					return SignatureVerifyResult.CertificateMissing;
				case VcertInterop.VERR_BUILD_CHAIN:
					return SignatureVerifyResult.BuildChainError;
				case VcertInterop.VERR_TOO_MUCH_CERT:
					return SignatureVerifyResult.TooMuchCertError;
				case VcertInterop.VERR_INVALID_USAGE:
					return SignatureVerifyResult.InvalidUsage;
				case VcertInterop.VERR_INVALID_SIGNATURE:
					return SignatureVerifyResult.InvalidSignature;
				case VcertInterop.VERR_PUBLIC_KEY_NOT_FOUND:
					return SignatureVerifyResult.PublicKeyNotFound;
				case VcertInterop.VERR_CERT_NOT_FOUND:
					return SignatureVerifyResult.CertificateNotFound;
				default:
					return SignatureVerifyResult.GenericError;
			}
		}

		/// <summary>
		/// Restituisce una rappresentazione in formato stringa dello stato di verifica
		/// </summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			// The first line has the form "VerifyOk: <native text>", followed by date and signer
			// lines.
			sb.AppendFormat("{0}: {1}{2}", result, description, Environment.NewLine);
			sb.AppendFormat("Date: {0}{1}", time, Environment.NewLine);
			sb.AppendFormat("Signer: {0}{1}", certificate, Environment.NewLine);
			return sb.ToString();
		}
	}

	/// <summary>
	/// Collezione di stati di verifica di firma
	/// </summary>
	public class VerifyResultCollection : ReadOnlyCollection<VerifyResult> {
		internal VerifyResultCollection() : base(new List<VerifyResult>()) {
		}

		internal VerifyResultCollection(VcertInterop interop, ref VcertInterop.verify_result_t res) : this() {
			// A zero or negative count yields an empty collection without touching res.signs.
			if (res.signNum <= 0) return;

			IntPtr data = res.signs;
			for (int i = 0; i < res.signNum; i++) {
				VcertInterop.sign_status_t t = new VcertInterop.sign_status_t();
				Marshal.PtrToStructure(data, t);
				Items.Add(new VerifyResult(interop, t));
				// The native copy is released only after VerifyResult has copied what it needs
				// from t.
				Marshal.DestroyStructure(data, typeof(VcertInterop.sign_status_t));
				// The records are contiguous, so the pointer steps by the unmanaged size of one
				// record.
				data += Marshal.SizeOf(t);
			}
		}

    internal VerifyResultCollection(VcertInterop interop, int signum, ref VcertInterop.alt_sign_status_t[] res)
      : this()
    {
      // signum alone decides how many entries are read, starting at index zero.
      if (signum <= 0)
        return;

      for (int i = 0; i < signum; i++)
      {
        Items.Add(new VerifyResult(interop, res[i]));
      }
    }
	}
}
