/*
 * Converts a native pkcs7_info_t into managed read-only objects describing a PKCS#7 message: its
 * type, data cipher, signers and recipients. The Pkcs7InfoResult constructor walks the native
 * signer and recipient arrays and builds one Pkcs7Signer or Pkcs7Recipient per element. Each of
 * those objects copies its fields out of the native structure. Signer attribute lists are read
 * through arrays of pointers to ANSI strings. The signer, recipient and attribute arrays stay
 * null, not empty, when the native count is zero.
 */
using System;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro {
  public class Pkcs7InfoResult {
    [Flags]
    public enum Pkcs7Type : uint {
      TypeSigned = 2,
      TypeEnveloped = 4,
      TypeDetached = 10
    }

    private uint _type_raw;
    public uint RawType { get { return _type_raw; } }

    private Pkcs7Type _Type;
    public Pkcs7Type Type { get { return _Type; } }

    private uint _signers_num;
    public uint SignersTotal { get { return _signers_num; } }

    private Pkcs7Signer[] _signers;
    public Pkcs7Signer[] Signers { get { return _signers; } }

    private string _cipher;
    public string Cipher { get { return _cipher; } }

    private uint _recipients_num;
    public uint RecipientsTotal { get { return _recipients_num; } }

    private Pkcs7Recipient[] _recipients;
    public Pkcs7Recipient[] Recipients { get { return _recipients; } }
    internal Pkcs7InfoResult() { }

    /// <summary>
    /// The type is decoded first, so an unknown raw type throws before any native array is read.
    /// </summary>
    internal Pkcs7InfoResult (ref VcertInterop.pkcs7_info_t pir) : this()
      {
      _type_raw = pir.type;
      _Type     = RawType2Pkcs7Type();

      _signers_num = pir.signer_num;
      _recipients_num = pir.recipient_num;
      _cipher         = pir.dataCipher;

      if (_signers_num != 0) {
        _signers      = new Pkcs7Signer[_signers_num];

        // Signer structures lie contiguously in native memory. Each is copied with PtrToStructure
        // and the pointer advances by the structure size, so element 2 is read at signers + 2 ×
        // size.
        IntPtr sptr = pir.signers;
        for (uint i = 0; i < _signers_num; i++) {
          VcertInterop.pkcs7_signer_t ps =
            (VcertInterop.pkcs7_signer_t) Marshal.PtrToStructure(sptr, typeof(VcertInterop.pkcs7_signer_t));
          _signers[i] = new Pkcs7Signer(ref ps);

          sptr += Marshal.SizeOf(ps);
        }//for
      }//if
      if (_recipients_num != 0)
        {
        _recipients = new Pkcs7Recipient[_recipients_num];

        // Recipients are read the same way, one structure size apart, with the int index compared
        // against the unsigned count.
        IntPtr rptr = pir.recipients;
        for (int j = 0; j < _recipients_num; j++) {
          VcertInterop.pkcs7_recipient_t ps =
            (VcertInterop.pkcs7_recipient_t) Marshal.PtrToStructure(rptr, typeof(VcertInterop.pkcs7_recipient_t));
          _recipients[j] = new Pkcs7Recipient(ref ps);

          rptr += Marshal.SizeOf(ps);
        }//for
      }//if
    }//Pkcs7InfoResult

    /// <summary>
    /// Only the raw values 2, 4 and 10 are accepted. Anything else throws a plain Exception, which
    /// also aborts the constructor that calls this.
    /// </summary>
    internal Pkcs7Type RawType2Pkcs7Type() {
      switch (_type_raw) {
        case 2 : return Pkcs7Type.TypeSigned;
        case 4 : return Pkcs7Type.TypeEnveloped;
        case 10: return Pkcs7Type.TypeDetached;
        default: throw new Exception("Unknown pkcs7 type");
      }//switch
    }//RawType2Pkcs7Type
  }//Pkcs7InfoResult

  public class Pkcs7Recipient {
    private string _publicKey;
    public string PublicKey {
      get { return _publicKey; }
    }
    private string _issuer;
    public string Issuer {
      get { return _issuer; }
    }
    private string _serial;
    public string Serial {
      get { return _serial; }
    }

    internal Pkcs7Recipient() { }

    /// <summary>
    /// Issuer and serial come from the nested recipient identifier structure, not from the
    /// recipient structure itself.
    /// </summary>
    internal Pkcs7Recipient(ref VcertInterop.pkcs7_recipient_t ps): this() {
      _publicKey = ps.publicKey;
      _issuer = ps.recipient.issuer;
      _serial = ps.recipient.serialNumber;
    }//Pkcs7Recipient
  }//Pkcs7Recipient

  public class Pkcs7Signer {
    private string _digest;
    public string Digest {
      get { return _digest; }
    }
    private string _encryption;
    public string Encryption {
      get { return _encryption; }
    }
    private string _issuer;
    public string Issuer {
      get { return _issuer; }
    }
    private string _serial;
    public string Serial {
      get { return _serial; }
    }

    private uint _authAttr_num;
    public uint AuthAttr_num {
      get { return _authAttr_num; }
    }

    private string[] _authAttrs;
    public string[] AuthAttrs {
      get { return _authAttrs; }
    }

    private uint _unauthAttr_num;
    public uint UnauthAttr_num {
      get { return _unauthAttr_num; }
    }

    private string[] _unauthAttrs;
    public string[] UnauthAttrs {
      get { return _unauthAttrs; }
    }

    internal Pkcs7Signer() {}

    internal Pkcs7Signer(ref VcertInterop.pkcs7_signer_t ps): this() {
      _digest         = ps.digest;
      _encryption     = ps.encryption;
      _issuer         = ps.signer.issuer;
      _serial         = ps.signer.serialNumber;
      _authAttr_num   = ps.authAttr_num;
      _unauthAttr_num = ps.unauthAttr_num;

      // The pointer width, 4 bytes in a 32-bit process and 8 in a 64-bit one, is the stride
      // between entries of the attribute pointer arrays.
      int sSize = Marshal.SizeOf(typeof(IntPtr));

      if (_authAttr_num != 0) {
        _authAttrs = new string[_authAttr_num];
        IntPtr ptr = ps.authAttrs;
        for (uint i = 0; i < _authAttr_num; i++) {
          // authAttrs points to an array of string pointers. Each entry is read with ReadIntPtr,
          // and the ANSI string it references is copied into a managed string.
          _authAttrs[i] = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
          ptr += sSize;
        }//for
      }//if
      // Unsigned attributes use the same pointer-array layout as the signed ones, with their own
      // count.
      if (_unauthAttr_num != 0) {
        _unauthAttrs = new string[_unauthAttr_num];
        IntPtr ptr = ps.unauthAttrs;
        for (uint i = 0; i < _unauthAttr_num; i++) {
          _unauthAttrs[i] = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(ptr));
          ptr += sSize;
        }//for
      }//if

    }//Pkcs7Signer
  }//Pkcs7Signer
}//namespace CYRIBEX.Crypto.Elroro
