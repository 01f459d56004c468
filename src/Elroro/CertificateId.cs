/*
 * Holds a certificate identifier in one of four forms (issuer and serial, key identifier,
 * certificate hash or alias) and converts it to and from the native alt_certid_t layout. Native
 * data comes in through the struct or pointer constructors, which copy strings and hash bytes into
 * managed fields. _Get builds a fresh native block from the managed state, and _Free releases it.
 * Type selects the single active form: each setter switches it, so the last one set decides what
 * _Get marshals. Each _Get result must be passed to _Free once.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // Certificate identifier
  public class CertificateId
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    internal CertificateId()
    {
      // Unknown marks an empty identifier, and _Get turns it into a zero pointer instead of
      // allocating.
      Type = CertificateIdType.Unknown;
      Error = false;
    }

    /// <summary>
    /// Initializes a new instance from native structure.
    /// </summary>
    internal CertificateId(VcertInterop.alt_certid_t certid)
      : this()
    {
      // A zero first pointer with the issuer/serial tag means no identifier at all. The object
      // stays Unknown instead of getting the "Unknown" placeholder issuer used below.
      if (certid.type == VcertInterop.idchoice_t.ByIssuerAndSerial
          && (certid.fld1 == IntPtr.Zero))
      {
        // empty identifier
        return;
      }

      if (certid.type == VcertInterop.idchoice_t.ByIssuerAndSerial)
      {
        Type = CertificateIdType.IssuerAndSerial;
        // Null native strings are replaced by the text Unknown because SetIssuerAndSerial throws
        // on null or empty arguments.
        SetIssuerAndSerial(Marshal.PtrToStringAnsi(certid.fld1) ?? "Unknown", Marshal.PtrToStringAnsi(certid.fld2) ?? "Unknown");
      }
      else if (certid.type == VcertInterop.idchoice_t.ByKeyId)
      {
        Type = CertificateIdType.KeyId;
        this.KeyId = Marshal.PtrToStringAnsi(certid.fld1);
      }
      else if (certid.type == VcertInterop.idchoice_t.ByCertHash)
      {
        Type = CertificateIdType.CertificateHash;

        // For a hash, fld1 carries the byte count cast to a pointer-sized integer and fld2 points
        // at the bytes. For example, fld1 = 32 copies 32 bytes from fld2 into certhash.
        VcertInterop.mem_blk_t hash;
        hash.len = (int)certid.fld1;
        hash.data = certid.fld2;

        certhash = new Byte[hash.len];
        Marshal.Copy(hash.data, certhash, 0, hash.len);
      }
      else if (certid.type == VcertInterop.idchoice_t.ByAlias)
      {
        Type = CertificateIdType.Alias;
        this.Alias = Marshal.PtrToStringAnsi(certid.fld1);
      }
      else
      {
        // Unrecognised tags do not throw here. The object keeps Type Unknown and reports the
        // problem through Error and ErrorText, which EncryptedInfoResult.Create checks.
        StringBuilder text = new StringBuilder(@"Неверный тип идентификатора сертификата: ");
        text.Append(certid.type);

        Error = true;
        ErrorText = text.ToString();
      }
    }

    /// <summary>
    /// Initializes a new instance from native memory.
    /// </summary>
    internal CertificateId(IntPtr p)
      : this()
    {
      // A zero pointer yields an empty Unknown identifier.
      if (p == IntPtr.Zero)
        return;

      // The first 32-bit value at p is the type tag, matched here as the literals 0 to 3 rather
      // than through idchoice_t. The full structure is read only after the tag is known.
      int type = Marshal.ReadInt32(p);
      switch (type)
      {
        case 0: // issuer/serial
          VcertInterop.alt_certid_t certid_is = (VcertInterop.alt_certid_t)Marshal.PtrToStructure(p, typeof(VcertInterop.alt_certid_t));
          Type = CertificateIdType.IssuerAndSerial;
          SetIssuerAndSerial(Marshal.PtrToStringAnsi(certid_is.fld1) ?? "Unknown", Marshal.PtrToStringAnsi(certid_is.fld2) ?? "Unknown");
          break;
        case 1: // key identifier
          VcertInterop.alt_certid_t certid_kid = (VcertInterop.alt_certid_t)Marshal.PtrToStructure(p, typeof(VcertInterop.alt_certid_t));
          Type = CertificateIdType.KeyId;
          this.KeyId = Marshal.PtrToStringAnsi(certid_kid.fld1);
          break;
        case 2: // hash
          VcertInterop.alt_certid_t certid_ch = (VcertInterop.alt_certid_t)Marshal.PtrToStructure(p, typeof(VcertInterop.alt_certid_t));
          Type = CertificateIdType.CertificateHash;

          VcertInterop.mem_blk_t hash;
          hash.len = (int)certid_ch.fld1;
          hash.data = certid_ch.fld2;

          certhash = new Byte[hash.len];
          Marshal.Copy(hash.data, certhash, 0, hash.len);
          break;
        case 3: // alias
          VcertInterop.alt_certid_t certid_al = (VcertInterop.alt_certid_t)Marshal.PtrToStructure(p, typeof(VcertInterop.alt_certid_t));
          Type = CertificateIdType.Alias;
          this.Alias = Marshal.PtrToStringAnsi(certid_al.fld1);
          break;
        default:
          StringBuilder text = new StringBuilder(@"Неверный тип идентификатора сертификата: ");
          text.Append(type);
          // Unlike the struct constructor, an unknown tag here throws instead of setting Error.
          throw new Exception(text.ToString());
      }
    }

    #endregion

    #region Public interface

    /// <summary>
    /// Type of identifier.
    /// </summary>
    public CertificateIdType Type { get; set; }

    /// <summary>
    /// alias, keyid and certhash are not cleared when Type changes, so an old value stays readable
    /// while another form is active.
    /// </summary>
    private string alias = null;
    /// <summary>
    /// Alias of certificate in store.
    /// </summary>
    public string Alias
    {
      get { return this.alias; }
      set { this.alias = value; Type = CertificateIdType.Alias; }
    }

    private string keyid = null;
    /// <summary>
    /// Hexadecimal string of key identifier.
    /// </summary>
    public string KeyId
    {
      get { return this.keyid; }
      set { this.keyid = value; Type = CertificateIdType.KeyId; }
    }

    /// <summary>
    /// Issuer of certificate.
    /// </summary>
    public string Issuer { get; private set; }
    
    /// <summary>
    /// Serial number of cerificate.
    /// </summary>
    public string Serial { get; private set; }

    private Byte[] certhash = null;
    /// <summary>
    /// Hash of certificate.
    /// </summary>
    public Byte[] CertificateHash
    {
      get { return this.certhash; }
      set { this.certhash = value; Type = CertificateIdType.CertificateHash; }
    }

    /// <summary>
    /// Error flag of conversion operation.
    /// </summary>
    public bool Error { get; private set; }
    
    /// <summary>
    /// Errot text.
    /// </summary>
    public string ErrorText { get; private set; }

    /// <summary>
    /// Sets issuer and serial for identifier.
    /// </summary>
    public void SetIssuerAndSerial(string issuer, string serial)
    {
      // Both values must be non-empty; an empty string also raises ArgumentNullException.
      if (issuer == null || issuer.Length <= 0)
        throw new ArgumentNullException("issuer");
      if (serial == null || serial.Length <= 0)
        throw new ArgumentNullException("serial");

      this.Issuer = issuer;
      this.Serial = serial;
      // Setting the pair also makes issuer/serial the active form.
      this.Type = CertificateIdType.IssuerAndSerial;
    }
    #endregion

    #region Internal interface (interop with native code)

    /// <summary>
    /// Native implementation of get operator.
    /// </summary>
    internal IntPtr _Get()
    {
      // A zero pointer means no identifier, and _Free accepts it and does nothing.
      if (Type == CertificateIdType.Unknown)
        return IntPtr.Zero;

      // The block and every string or buffer it points to come from the COM task allocator,
      // matching the FreeCoTaskMem calls in _Free.
      IntPtr plm = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VcertInterop.alt_certid_t)));
      VcertInterop.alt_certid_t aci = new VcertInterop.alt_certid_t();
      
      switch (Type)
      {
        case CertificateIdType.IssuerAndSerial:
          aci.type = VcertInterop.idchoice_t.ByIssuerAndSerial;
          // StringToCoTaskMemAnsi copies the managed strings into new native ANSI buffers that
          // belong to this block.
          aci.fld1 = Marshal.StringToCoTaskMemAnsi(this.Issuer);
          aci.fld2 = Marshal.StringToCoTaskMemAnsi(this.Serial);
          break;
        case CertificateIdType.KeyId:
          aci.type = VcertInterop.idchoice_t.ByKeyId;
          aci.fld1 = Marshal.StringToCoTaskMemAnsi(this.keyid);
          break;
        case CertificateIdType.CertificateHash:
          aci.type = VcertInterop.idchoice_t.ByCertHash;
          // A null or empty hash leaves fld1 and fld2 zero from the fresh struct. The native side
          // then sees a zero-length hash and _Free skips the buffer.
          if (certhash != null && certhash.Length > 0)
          {
            // The length goes into fld1 as a pointer-sized number, the same way the constructors
            // read it back.
            aci.fld1 = (IntPtr)certhash.Length;
            aci.fld2 = Marshal.AllocCoTaskMem(certhash.Length);
            Marshal.Copy(certhash, 0, aci.fld2, certhash.Length);
          }
          break;
        case CertificateIdType.Alias:
          aci.type = VcertInterop.idchoice_t.ByAlias;
          aci.fld1 = Marshal.StringToCoTaskMemAnsi(this.alias);
          break;
        default:
          aci.type = VcertInterop.idchoice_t.ByIssuerAndSerial;
          aci.fld1 = Marshal.StringToCoTaskMemAnsi("Issuer-r-r!");
          aci.fld2 = Marshal.StringToCoTaskMemAnsi("S-s-serial!");
          break;
      }

      // fDeleteOld is false because plm is freshly allocated and holds no earlier structure to
      // release.
      Marshal.StructureToPtr(aci, plm, false);
      return plm;
    }

    /// <summary>
    /// Frees native memory allocated by _Get.
    /// </summary>
    internal static void _Free(IntPtr p)
    {
      if (p == IntPtr.Zero)
        return;
      
      // Reads the block back to find the per-field buffers that _Get allocated.
      VcertInterop.alt_certid_t aci = (VcertInterop.alt_certid_t)Marshal.PtrToStructure(p, typeof(VcertInterop.alt_certid_t));
      switch (aci.type)
      {
        case VcertInterop.idchoice_t.ByIssuerAndSerial:
          if (aci.fld1 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld1);
          }
          if (aci.fld2 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld2);
          }
          break;
        case VcertInterop.idchoice_t.ByKeyId:
          if (aci.fld1 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld1);
          }
          break;
        case VcertInterop.idchoice_t.ByCertHash:
          // Only fld2 is freed for hashes, since fld1 holds a length rather than an allocation.
          if (aci.fld2 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld2);
          }
          break;
        case VcertInterop.idchoice_t.ByAlias:
          if (aci.fld1 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld1);
          }
          break;
        default:
          if (aci.fld1 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld1);
          }
          if (aci.fld2 != IntPtr.Zero)
          {
            Marshal.FreeCoTaskMem(aci.fld2);
          }
          break;
      }

      if (p != IntPtr.Zero)
      {
        // note that struct can contain unsafe pointers and this method will not clean it
        // thus fields fld1 and fld2 should be freed individually first - see above
        Marshal.DestroyStructure(p, typeof (VcertInterop.alt_certid_t));
        Marshal.FreeCoTaskMem(p);
      }
    }
    #endregion
  }
}
