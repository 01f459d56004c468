/*
 * Converts the native encrypted_info_result_t into an immutable summary of the data type, the
 * recipient identifiers and the sender identifier. Create maps the type tag, builds a
 * CertificateId for each entry in the contiguous recipient array and one for the sender pointer.
 * It throws PkiOperationException when an identifier reports an error.
 */
using System;
using System.Runtime.InteropServices;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  /// <summary>
  /// Represents results of encrypted data analyzing.
  /// </summary>  
  public sealed class EncryptedInfoResult
  {
    private readonly EncryptedType type;
    private readonly CertificateId[] recipients;
    private readonly CertificateId sender;

    private EncryptedInfoResult(EncryptedType type, CertificateId[] recipients, CertificateId sender)
    {
      this.type = type;
      this.recipients = recipients;
      this.sender = sender;
    }

    /// <summary>
    /// Gets type of encrypted data.
    /// </summary>
    public EncryptedType Type
    {
      get { return this.type; }
    }

    /// <summary>
    /// Gets collection of indentifiers of recipients certificates.
    /// </summary>
    public CertificateId[] Recipients
    {
      get { return this.recipients; }
    }

    /// <summary>
    /// Gets certificate identifier of sender.
    /// </summary>
    public CertificateId Sender
    {
      get { return this.sender; }
    }

    internal static EncryptedInfoResult Create(ref VcertInterop.encrypted_info_result_t eir)
    {
      EncryptedType type;
      CertificateId[] peers = null;
      CertificateId sender = null;
      
      // Type
      switch (eir.type)
      {
        case VcertInterop.encrypt_type_t.EncryptPkcs7:
          type = EncryptedType.Simple;
          break;
        case VcertInterop.encrypt_type_t.EncryptPkcs7_Envelope:
          type = EncryptedType.PKCS7;
          break;
        default:
          // Any other native type tag is rejected before the recipients are read.
          throw new ArgumentOutOfRangeException("eir.type", "Unknown type of encrypted data");
      }

      // peers
      if (eir.recipients_num != 0)
      {
        // With no recipients, Recipients stays null rather than an empty array.
        peers = new CertificateId[eir.recipients_num];
        IntPtr p = eir.recipients;
        for (int i = 0; i < eir.recipients_num; i++)
        {
          VcertInterop.alt_certid_t recipient = new VcertInterop.alt_certid_t();
          Marshal.PtrToStructure(p, recipient);
          try
          {
            peers[i] = new CertificateId(recipient);
            if (peers[i].Error)
            {
              throw new PkiOperationException(string.Format("Recipient error: {0}", peers[i].ErrorText));
            }
          }
          finally
          {
            // DestroyStructure runs for every recipient that was read, also when its conversion
            // throws.
            Marshal.DestroyStructure(p, typeof(VcertInterop.alt_certid_t));
          }
          // Entries are contiguous, so p advances by the marshalled size of alt_certid_t.
          p += Marshal.SizeOf(recipient);
        }
      }
      
      // sender
      sender = new CertificateId(eir.sender);
      // A zero sender pointer gives an identifier with Type Unknown, not an error.
      if (sender.Error)
      {
        throw new PkiOperationException(string.Format("Sender error: {0}", sender.ErrorText));
      }
      
      return new EncryptedInfoResult(type, peers, sender);
    }
  }
}
