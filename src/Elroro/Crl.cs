/*
 * Models a certificate revocation list and marshals it between managed code and the native crl_t
 * structure. fields is a bitmask of which members are present: property setters add bits, the
 * native constructor copies the native mask, and _CalculateFields rebuilds it from current values
 * for _Fill. _Fill allocates unmanaged buffers for the encoded image, hash and revoked entries,
 * and _Free must then be called on the same crl_t to release them. WasTimeValid and IsTimeValid
 * test a moment against the LastUpdate/NextUpdate window.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // CRL
  public class Crl
  {
    /// <summary>
    /// Bitmask of FIELD_CRL_* flags; _Fill does not send it and uses _CalculateFields instead.
    /// </summary>
    private uint fields;
    private string issuer;
    private DateTime lastUpdate;
    private DateTime nextUpdate;
    private uint number;
    /// <summary>
    /// Count as reported by native code; the managed entries themselves live in revcerts.
    /// </summary>
    private uint revcert_num;
    private RevCertCollection revcerts;

    private byte[] crlEncoded;
    private byte[] crlHash;

    #region Properties

    /// <summary>
    /// Gets or sets CRL issuer name.
    /// </summary>
    public string Issuer
    {
      get { return issuer; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("Issuer");
        this.issuer = value;
        // Marks the issuer as present in the field mask.
        this.fields |= VcertInterop.FIELD_CRL_ISSUER;
      }
    }

    /// <summary>
    /// Gets or sets CRL number.
    /// </summary>
    public uint Number
    {
      get { return number; }
      set
      {
        if (value == 0)
          throw new ArgumentNullException("Number");
        this.number = value;
        this.fields |= VcertInterop.FIELD_CRL_NUMBER;
      }
    }

    /// <summary>
    /// Gets last update time
    /// </summary>
    public DateTime LastUpdate
    {
      get { return this.lastUpdate; }
    }

    /// <summary>
    /// Gets next update time
    /// </summary>
    public DateTime NextUpdate
    {
      get { return this.nextUpdate; }
    }

    /// <summary>
    /// Gets revoked certificates collection.
    /// </summary>
    public RevCertCollection RevCerts
    {
      get { return revcerts; }
    }

    /// <summary>
    /// Gets or sets encoded DER CRL image.
    /// </summary>
    public Byte[] EncodedCrl
    {
      get
      {
        if (this.crlEncoded == null)
          return null;
        // Returns a copy so callers cannot change the stored image; the setter also stores a copy.
        return (Byte[])this.crlEncoded.Clone();
      }

      set
      {
        if (value == null)
          throw new ArgumentNullException("EncodedCrl");
        this.crlEncoded = (Byte[])value.Clone();
        this.fields |= VcertInterop.FIELD_CRL_CRLENCODED;
      }
    }

    /// <summary>
    /// Gets or sets CRL hash.
    /// </summary>
    public Byte[] CrlHash
    {
      get
      {
        if (this.crlHash == null)
          return null;
        return (Byte[])this.crlHash.Clone();
      }

      set
      {
        if (value == null)
          throw new ArgumentNullException("CrlHash");
        this.crlHash = (Byte[])value.Clone();
        this.fields |= VcertInterop.FIELD_CRL_CRLHASH;
      }
    }

    /// <summary>
    /// Gets flag that shows if now is valid.
    /// </summary>
    public bool IsTimeValid
    {
      // Uses the current UTC clock. DateTime comparison looks only at ticks, not at Kind.
      get { return WasTimeValid(DateTime.UtcNow); }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public Crl()
    {
      fields = 0;
      revcerts = new RevCertCollection();
    }

    /// <summary>
    /// Initializes a new instance from native structure.
    /// </summary>
    internal Crl(VcertInterop.crl_t crl)
      : this()
    {
      // The issuer is copied only when native code supplied one; otherwise it stays null.
      if (crl.issuer != null)
        this.issuer = crl.issuer.ToString();
      this.lastUpdate = VcertInterop.Time_T2DateTime(crl.lastUpdate);
      this.nextUpdate = VcertInterop.Time_T2DateTime(crl.nextUpdate);
      this.number = crl.number;
      this.revcert_num = crl.revcert_num;

      IntPtr p = IntPtr.Zero;
      if (crl.revcert_num != 0)
      {
        p = crl.revcerts;
        // Revoked entries are contiguous, so p advances by the marshalled size of revcert_t. For
        // instance, 3 entries of size 40 are read at offsets 0, 40 and 80.
        for (int i = 0; i < crl.revcert_num; i++)
        {
          VcertInterop.revcert_t rc = (VcertInterop.revcert_t)Marshal.PtrToStructure(p, typeof(VcertInterop.revcert_t));
          revcerts.Add(new RevCert(rc));
          p += Marshal.SizeOf(rc);
        }
      }

      if (crl.crlEncoded.len > 0)
      {
        this.crlEncoded = new Byte[crl.crlEncoded.len];
        // If a length comes with a zero data pointer, a zero-filled array of that length is kept.
        if (crl.crlEncoded.data != IntPtr.Zero)
          Marshal.Copy(crl.crlEncoded.data, this.crlEncoded, 0, crl.crlEncoded.len);
      }
      if (crl.crlHash.len > 0)
      {
        this.crlHash = new Byte[crl.crlHash.len];
        if (crl.crlHash.data != IntPtr.Zero)
          Marshal.Copy(crl.crlHash.data, this.crlHash, 0, crl.crlHash.len);
      }

      // The native mask replaces the zero set by the default constructor.
      this.fields = crl.fields;
    }
    #endregion

    #region Internal methods for interop with native code

    /// <summary>
    /// Calculates fields.
    /// </summary>
    internal uint _CalculateFields()
    {
      // Rebuilds the mask from current values, so unset members (null, empty, zero or
      // DateTime.MinValue) are reported as absent whatever the stored fields say.
      uint fields = 0;
      if (issuer != null && issuer.Length > 0)
        fields |= VcertInterop.FIELD_CRL_ISSUER;
      if (lastUpdate != DateTime.MinValue)
        fields |= VcertInterop.FIELD_CRL_LASTUPDATE;
      if (nextUpdate != DateTime.MinValue)
        fields |= VcertInterop.FIELD_CRL_NEXTUPDATE;
      if (number != 0)
        fields |= VcertInterop.FIELD_CRL_NUMBER;
      if (revcerts != null && revcerts.Count > 0)
        fields |= VcertInterop.FIELD_CRL_REVOKED;
      if (this.crlEncoded != null && this.crlEncoded.Length != 0)
        fields |= VcertInterop.FIELD_CRL_CRLENCODED;
      if (this.crlHash != null && this.crlHash.Length > 0)
        fields |= VcertInterop.FIELD_CRL_CRLHASH;
      return fields;
    }

    internal bool _Fill(ref VcertInterop.crl_t crl)
    {
      crl.fields = _CalculateFields();

      crl.issuer = issuer;
      // Times are written only when set. Because crl is passed by reference, an unset time leaves
      // the caller's existing lastUpdate or nextUpdate value in place.
      if (lastUpdate != DateTime.MinValue)
        crl.lastUpdate = VcertInterop.DateTime2Time_T(lastUpdate);
      if (nextUpdate != DateTime.MinValue)
        crl.nextUpdate = VcertInterop.DateTime2Time_T(nextUpdate);
      crl.number = number;

      crl.revcert_num = (uint)revcerts.Count;
      // Native array of revoked entries, released by RevCertCollection._Free inside _Free.
      crl.revcerts = revcerts._Get();

      if (this.crlEncoded != null && this.crlEncoded.Length != 0)
      {
        crl.crlEncoded.len = this.crlEncoded.Length;
        // These HGlobal buffers must be released with FreeHGlobal, which _Free does.
        crl.crlEncoded.data = Marshal.AllocHGlobal(this.crlEncoded.Length);
        Marshal.Copy(this.crlEncoded, 0, crl.crlEncoded.data, this.crlEncoded.Length);
      }
      else
      {
        crl.crlEncoded.len = 0;
        crl.crlEncoded.data = IntPtr.Zero;
      }
      if (this.crlHash != null && this.crlHash.Length != 0)
      {
        crl.crlHash.len = this.crlHash.Length;
        crl.crlHash.data = Marshal.AllocHGlobal(this.crlHash.Length);
        Marshal.Copy(this.crlHash, 0, crl.crlHash.data, this.crlHash.Length);
      }
      else
      {
        crl.crlHash.len = 0;
        crl.crlHash.data = IntPtr.Zero;
      }

      return true;
    }

    internal static void _Free(ref VcertInterop.crl_t crl)
    {
      if (crl.crlEncoded.data != IntPtr.Zero)
        Marshal.FreeHGlobal(crl.crlEncoded.data);
      // Pointers and lengths are reset after freeing, so the structure no longer refers to
      // released memory.
      crl.crlEncoded.data = IntPtr.Zero;
      crl.crlEncoded.len = 0;

      if (crl.crlHash.data != IntPtr.Zero)
        Marshal.FreeHGlobal(crl.crlHash.data);
      crl.crlHash.data = IntPtr.Zero;
      crl.crlHash.len = 0;
      
      RevCertCollection._Free(crl.revcert_num, crl.revcerts);
      crl.revcert_num = 0;
      crl.revcerts = IntPtr.Zero;
    }
    #endregion

    /// <summary>
    /// Checks if CRL was valid at the given instant.
    /// </summary>
    public bool WasTimeValid(DateTime instant)
    {
      // The lower bound is exclusive and the upper bound inclusive. With LastUpdate 10:00 and
      // NextUpdate 12:00, 10:00 gives false and 12:00 gives true. With both left at
      // DateTime.MinValue the result is always false.
      return (instant > LastUpdate && instant <= NextUpdate);
    }

    public override string ToString()
    {
      StringBuilder text = new StringBuilder();

      // Only the issuer and number are printed.
      text.AppendFormat("Issuer: {0}{1}", issuer, Environment.NewLine);
      text.AppendFormat("Ordinal: {0}{1}", number, Environment.NewLine);

      return text.ToString();
    }
  }
}
