/*
 * Holds extended key usage entries in a list-backed ICollection and converts them to and from
 * native extkeyusage_t structures. The internal constructor wraps a native array as a read-only
 * collection, while the public constructor gives an editable one. Every mutator calls
 * VerifyNotReadonly first, which throws NotSupportedException on a read-only instance. Lookups by
 * OID scan in list order and act on the first match. _Get hands native code an unmanaged block of
 * structures that must later be released with _Free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CYRIBEX.Crypto.Elroro {
  public class ExtendedKeyUsageCollection:ICollection<ExtendedKeyUsage> {
    /// <summary>
    /// Set once at construction: false for the public constructor, true for collections wrapped
    /// from native data.
    /// </summary>
    private readonly bool    readOnly;
    private readonly List<ExtendedKeyUsage> innerList = new List<ExtendedKeyUsage>();
    public ExtendedKeyUsageCollection() {
      this.readOnly = false;
    }//ExtendedKeyUsageCollection
    
    /// <summary>
    /// Chains to the public constructor, then marks the result read-only, so a null array yields an
    /// empty read-only collection.
    /// </summary>
    internal ExtendedKeyUsageCollection(VcertInterop.extkeyusage_t[] ekus):this() {

      readOnly = true;
      if (ekus == null) return;
      foreach(VcertInterop.extkeyusage_t eku in ekus) {
        innerList.Add(new ExtendedKeyUsage(eku));
      }//foreach
    }//ExtendedKeyUsageCollection

    public ExtendedKeyUsage this[int index] {
      get { return innerList[index]; }
    }

    /// <summary>
    /// Returns null rather than throwing when no entry has the OID; with duplicate OIDs the first
    /// one wins.
    /// </summary>
    public ExtendedKeyUsage this[string oid] {
      get { 
        int index = IndexOf(oid);
        if (index == -1) return null;
        else return this[index]; }
    }

    public void Add(ExtendedKeyUsage eku) {
      if (eku == null) throw new ArgumentNullException(nameof(eku));
      VerifyNotReadonly();
      innerList.Add(eku);
    }

    public void Clear() {
      VerifyNotReadonly();
      innerList.Clear();
    }

    public bool Contains(ExtendedKeyUsage eku) {
      return (IndexOf(eku) != -1);
    }

    public void CopyTo(ExtendedKeyUsage[] ekus, int index) {
      if (ekus == null) throw new ArgumentNullException(nameof(ekus));
      innerList.CopyTo(ekus, index);
    }

    public bool Remove(ExtendedKeyUsage eku) {
      if (eku == null) throw new ArgumentNullException(nameof(eku));
      VerifyNotReadonly();
      return innerList.Remove(eku);
    }

    public int Count {
      get { return innerList.Count; }
    }

    public bool IsReadOnly {
      get { return readOnly; }
    }

    public IEnumerator<ExtendedKeyUsage> GetEnumerator() {
      return innerList.GetEnumerator();  
    }//GetEnumerator

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }//GetEnumerator

    public void Add(string eku) {
      if (eku == null) throw new ArgumentNullException(nameof(eku));
      VerifyNotReadonly();
      innerList.Add(new ExtendedKeyUsage(eku));
    }//Add

    public void AddRange(IEnumerable<ExtendedKeyUsage> ekus) {
      if (ekus == null) throw new ArgumentNullException(nameof(ekus));
      VerifyNotReadonly();
      foreach(ExtendedKeyUsage eku in ekus)
        innerList.Add(eku);    
      }//AddRange

    public bool Contains(string oid) {
      return (IndexOf(oid) != -1);
    }//Contains

    /// <summary>
    /// Uses ExtendedKeyUsage.Equals and scans from index 0, so the index of the first equal entry
    /// is returned, or -1 when none matches.
    /// </summary>
    public int IndexOf(ExtendedKeyUsage extkeyusage) {
      if (extkeyusage == null) throw new ArgumentNullException("ekus");

      for (int i = 0; i < innerList.Count; i++) {
        if (innerList[i].Equals(extkeyusage)) return i;
      }//for
      return -1;
    }//IndexOf

    public int IndexOf(string oid) {
      if (oid == null) throw new ArgumentNullException(nameof(oid));
      for (int i = 0; i < innerList.Count; i++) {
        if (innerList[i].Oid == oid) return i;
      }

      return -1;
    }//IndexOf
    public void Insert(int index, ExtendedKeyUsage eku) {
      if (eku == null) throw new ArgumentNullException(nameof(eku));
      VerifyNotReadonly();
      innerList.Insert(index, eku);
    }//Insert

    /// <summary>
    /// Removes only the first entry with the OID. A missing OID is silently ignored, but the
    /// read-only check still runs first.
    /// </summary>
    public void Remove(string oid) {
      if (oid == null) throw new ArgumentNullException(nameof(oid));
      VerifyNotReadonly();
      int index = IndexOf(oid);
      if (index == -1) return;
      innerList.RemoveAt(index);
    }

    /// <summary>
    /// Returns IntPtr.Zero for an empty collection. Otherwise it allocates room for Count
    /// structures in one block; for example, 3 entries of a 24-byte structure reserve 72 bytes.
    /// </summary>
    internal IntPtr _Get() {
      if (innerList.Count < 1) return IntPtr.Zero;
      int len = Marshal.SizeOf(typeof(VcertInterop.extkeyusage_t));
      IntPtr ptrStart = Marshal.AllocHGlobal(innerList.Count * len);
      IntPtr ptrRes = ptrStart;

      foreach(ExtendedKeyUsage eku in innerList) {
        VcertInterop.extkeyusage_t res = new VcertInterop.extkeyusage_t();
        // Null entries and entries whose _Fill reports failure are skipped without advancing
        // ptrRes, so the written structures sit contiguously from ptrStart.
        if ((eku == null) || !eku._Fill(ref res)) continue;
        // fDeleteOld is false because the freshly allocated block holds no earlier structure whose
        // fields would need releasing.
        Marshal.StructureToPtr(res, ptrRes, false);
        ptrRes += len;
      }//foreach
      return ptrStart;
    }//_Get

    /// <summary>
    /// num must match the number of structures written at ptr. DestroyStructure releases what each
    /// structure's fields point to before the block itself is freed.
    /// </summary>
    internal static void _Free(int num, IntPtr ptr) {
      int len = Marshal.SizeOf(typeof(VcertInterop.extkeyusage_t));
      IntPtr cur = ptr;
      for (int i = 0; i < num; i++) {
        Marshal.DestroyStructure(cur, typeof(VcertInterop.extkeyusage_t));
        cur += len;
      }//for
      Marshal.FreeHGlobal(ptr);
    }//_Free

    private void VerifyNotReadonly() {
      if (readOnly) {
        throw new NotSupportedException("ExtendedKeyUsages are read only");
      }//if
    }//VerifyNotReadonly
  }//ExtendedKeyUsageCollection
}//namespace CYRIBEX.Crypto.Elroro
