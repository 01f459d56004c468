/*
 * Models certificate extensions as an OID, a criticality flag, an ASN.1 type tag and raw value
 * bytes, together with a list-backed collection of them and a wrapper for key-usage bits. An
 * Extension is built either in managed code or from a native extension_t. In the native case, _Set
 * translates the numeric type code into ExtensionType and copies the data pointer's bytes into a
 * managed array. The value array is cloned on every get and set, so callers never share the stored
 * bytes. ExtensionCollection follows the same read-only rule as the key usage collection but
 * throws InvalidOperationException. ToString renders the value as a hex and character dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro {
  public class Extension {
    public Extension() {
      this.Critical = false;
      this.oid = null;
      this.Type = ExtensionType.Asn1Undefined;
      this._value = null;
    }//Extension

    /// <summary>
    /// Copies the OID, criticality and value. Value already returns a clone, so the new instance
    /// owns a separate array. Type keeps the default set by this().
    /// </summary>
    public Extension(Extension extension):this() {
      if (extension == null) throw new ArgumentNullException(nameof(extension));
      this.oid        = extension.Oid;
      this.Critical   = extension.Critical;
      this._value         = extension.Value;
    }//Extension

    /// <summary>
    /// Used when wrapping native results; every field comes from _Set.
    /// </summary>
    internal Extension(VcertInterop.extension_t ext): this() {
      _Set(ext);
    }//Extension

    private string oid;
    public  string Oid {
      get { return oid; }
      set {
        // Only the setter rejects null; the parameterless constructor leaves oid null until it is
        // set.
        if (value == null) throw new ArgumentNullException("extension Oid");
        oid = value; }
    }
    public  bool   Critical                       { get; set; }
    public  ExtensionType Type                    { get; set; }

    /// <summary>
    /// Returns the OID by default; it is virtual, so derived extension types can report another
    /// name.
    /// </summary>
    public virtual string Name {
      get { return oid; }
    }

    private byte[] _value;
    public  byte[]  Value {
      // Cloning on read keeps callers from altering the stored bytes through the returned array.
      get { return (byte[])_value.Clone(); }
      set {
        if (value == null) throw new ArgumentNullException(nameof(value));
        _value = (byte[])value.Clone();
      }
    }//Value

    internal void _Set(VcertInterop.extension_t ext) {
      oid = ext.oid;
      Critical = ext.critical != 0;
      // Codes follow the ASN.1 universal tag numbers (1 Boolean, 2 Integer, 12 UTF8String and so
      // on). 258 and 266 are 256 above the Integer and Enumerated codes. Any unlisted code, such
      // as 11 or 29, becomes Asn1Undefined.
      switch (ext.type) {
        case 1  : Type = ExtensionType.Asn1Boolean; break;
        case 2  : Type = ExtensionType.Asn1Integer; break;
        case 3  : Type = ExtensionType.Asn1BitString; break;
        case 4  : Type = ExtensionType.Asn1OctetString; break;
        case 5  : Type = ExtensionType.Asn1Null; break;
        case 6  : Type = ExtensionType.Asn1Object; break;
        case 7  : Type = ExtensionType.Asn1Descriptor; break;
        case 8  : Type = ExtensionType.Asn1External; break;
        case 9  : Type = ExtensionType.Asn1Real; break;
        case 10 : Type = ExtensionType.Asn1Enumerated; break;
        case 12 : Type = ExtensionType.Asn1UTF8String; break;
        case 18 : Type = ExtensionType.Asn1NumericString; break;
        case 19 : Type = ExtensionType.Asn1PrintableString; break;
        case 20 : Type = ExtensionType.Asn1TeletexString; break;
        case 21 : Type = ExtensionType.Asn1VideotexString; break;
        case 22 : Type = ExtensionType.Asn1IA5String; break;
        case 23 : Type = ExtensionType.Asn1UTCTime; break;
        case 24 : Type = ExtensionType.Asn1GeneralizedTime; break;
        case 25 : Type = ExtensionType.Asn1GraphicString; break;
        case 26 : Type = ExtensionType.Asn1VisibleString; break;
        case 27 : Type = ExtensionType.Asn1GeneralString; break;
        case 28 : Type = ExtensionType.Asn1UniversalString; break;
        case 30 : Type = ExtensionType.Asn1BmpString; break;
        case 258: Type = ExtensionType.Asn1NegInteger; break;
        case 266: Type = ExtensionType.Asn1NegEnumerated; break;
        default: Type = ExtensionType.Asn1Undefined; break;
      }//switch
      // Exactly ext.len bytes are copied out of native memory, so the managed value stays usable
      // after the native structure is released; a length of 0 gives an empty array.
      _value = new byte[ext.len];
      Marshal.Copy(ext.data, _value, 0, ext.len);
    }//_Set

    /// <summary>
    /// Equality covers Critical, the OID and the value compared byte by byte. Type is not compared,
    /// so two extensions differing only in Type count as equal.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == null) return false;
      Extension e = obj as Extension;
      if ((e == null) ||
        (this.Critical != e.Critical) ||
        (this.oid != e.oid) ||
        (this._value.Length != e._value.Length)) return false;

      for (int i = 0; i < this._value.Length; i++) {
        if (this._value[i] != e._value[i]) return false;
      }//for
      return true;
    }//Equals

    /// <summary>
    /// Hashes only the OID. This is consistent with Equals, because equal extensions always share
    /// an OID.
    /// </summary>
    public override int GetHashCode() {
      return oid.GetHashCode();
    }//GetHashCode

    /// <summary>
    /// Writes one dump line for n bytes starting at pos. It emits eight hex columns of three
    /// characters each, with blanks filling the columns past n, then two spaces and the same bytes
    /// as characters; bytes below 32 are shown as '.'.
    /// </summary>
    private void WriteLine(StringBuilder sb, int n, int pos) {
      int i = pos;
      int j;

      for (j = 0; j < 8; j++) {
        if (j < n) {
          sb.Append(_value[i++].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
          sb.Append(" ");
        } else sb.Append("   ");
      }//for j

      sb.Append("  ");
      j = pos;
      for (int chidx = 0; chidx < n; chidx++) {
        byte ch = _value[j++];
        if (ch < 32) sb.Append(".");
        else sb.Append(System.Convert.ToChar(ch));
      }//for ch

      sb.Append(Environment.NewLine);
    }//WriteLine

    /// <summary>
    /// Splits the value into lines of eight bytes. For 20 bytes, hexNlines is 20 &gt;&gt; 3 = 2 and
    /// the last line gets 20 - 16 = 4 bytes, giving three lines. When the length is a multiple of
    /// 8, the final call has n = 0 and writes a padded line with no bytes.
    /// </summary>
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      int hexNlines = _value.Length >> 3;
      int hexNcharsinlastline = _value.Length - (hexNlines << 3);
      int hexpos = 0;

      for (int i = 0; i < hexNlines; i++) {
        WriteLine(sb, 8, hexpos);
        hexpos += 8;
      }//for i

      WriteLine(sb, hexNcharsinlastline, hexpos);
      return sb.ToString();

    }//ToString
    
  }//Extension

  public class ExtensionCollection: ICollection<Extension> {
    private readonly bool readOnly;
    private readonly List<Extension> innerList = new List<Extension>();

    internal ExtensionCollection() {
      this.readOnly = false;
    }//Constructor

    /// <summary>
    /// Wraps native extensions as a read-only collection; a null array gives an empty read-only
    /// collection.
    /// </summary>
    internal ExtensionCollection(VcertInterop.extension_t[] exts):this() {
      this.readOnly = true;
      if (exts == null) return;
      foreach(VcertInterop.extension_t ext in exts)
        innerList.Add(new Extension(ext));
    }//extensionCollection

    public Extension this[int index] {
      get { return innerList[index]; }
    }//this

    public Extension this[string oid] {
      get {
        int index = IndexOf(oid);
        if (index == -1) return null;
        return innerList[index];
      }
    }//this

    public IEnumerator<Extension> GetEnumerator() {
      return innerList.GetEnumerator();
    }//GetEnumerator

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }//GetEnumerator

    public void Add(Extension extension) {
      if (extension == null) throw new ArgumentNullException(nameof(extension));
      VerifyNonReadonly();
      innerList.Add(extension);
    }//Add

    public void Clear() {
      VerifyNonReadonly();
      innerList.Clear();
    }//Clear

    public bool Contains(Extension extension) {
      return (IndexOf(extension) != -1);
    }//Contains

    public void CopyTo(Extension[] extensions, int index) {
      if (extensions == null) throw new ArgumentNullException(nameof(extensions));
      innerList.CopyTo(extensions, index);
    }//CopyTo

    public int Count {
      get { return innerList.Count; }
    }//Count

    public bool IsReadOnly {
      get { return readOnly; }
    }

    public bool Remove(Extension extension) {
      if (extension == null) throw new ArgumentNullException(nameof(extension));
      VerifyNonReadonly();
      return innerList.Remove(extension);
    }//Remove

    public void AddRange(Extension[] extension) {
      if (extension == null) throw new ArgumentNullException(nameof(extension));
      VerifyNonReadonly();
      foreach(Extension ext in extension)
        innerList.Add(ext);
     }//AddRange

    /// <summary>
    /// Reads the other collection through its indexer, so elements are added by reference rather
    /// than copied.
    /// </summary>
    public void AddRange(ExtensionCollection collection) {
      if (collection == null) throw new ArgumentNullException(nameof(collection));
      VerifyNonReadonly();
      for (int i = 0; i < collection.innerList.Count; i++)
        innerList.Add(collection[i]);
    }//AddRange

    public bool Contains(string oid) {
      return (IndexOf(oid) != -1);
    }//Contains

    /// <summary>
    /// Uses Extension.Equals, so a match needs the same OID, criticality and value bytes, not the
    /// same instance.
    /// </summary>
    public int IndexOf(Extension extension) {
      if (extension == null) throw new ArgumentNullException(nameof(extension));

      for (int i = 0; i < innerList.Count; i++) {
        if (innerList[i].Equals(extension))
          return i;
      }//for
      return -1;
    }//IndexOf

    public int IndexOf(string oid) {
      if (oid == null) throw new ArgumentNullException(nameof(oid));
      for (int i = 0; i < innerList.Count; i++) {
        if (innerList[i].Oid == oid) {
          return i;
        }//if
      }//for i
      return -1;
    }//IndexOf

    public void Insert(int index, Extension extension) {
      if (extension == null) throw new ArgumentNullException(nameof(extension));
      VerifyNonReadonly();
      innerList.Insert(index, extension);
    }//Insert

    /// <summary>
    /// Removes only the first extension with that OID; an absent OID is ignored once the read-only
    /// check has passed.
    /// </summary>
    public void Remove(string oid) {
      if (oid == null) throw new ArgumentNullException(nameof(oid));
      VerifyNonReadonly();

      int index = IndexOf(oid);
      if (index == -1) return;
      innerList.RemoveAt(index);
    }//Remove

    private void VerifyNonReadonly() {
      if (readOnly) {
        throw new InvalidOperationException("Collection is readonly");
      }//if
    }//VerifyNonReadonly
  }//ExtensionCollection

  /// <summary>
  /// Key usage bits of a certificate, as the native uint keyUsage carries them.
  /// </summary>
  public class KeyUsageExtension {
    /// <summary>
    /// Casts the native bits straight to KeyUsages, and _Get casts them back, so any bit pattern
    /// round-trips unchanged.
    /// </summary>
    public KeyUsageExtension(uint value) {
      Value = (KeyUsages)value;
    }//KeyUsageExtension

    public KeyUsages Value { get; set; }

    internal uint _Get() {
      return (uint)Value;
    }//_Get
  }//KeyUsageExtension
}//namespace CYRIBEX.Crypto.Elroro
