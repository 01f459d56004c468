using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro
{
    /// <summary>
    /// This class represents revocation reasons (see. RFC 2459/3280 5.3.1)
    /// </summary>
    public class RevCert
    {
        #region Private fields
        private string serialNumber;
        private DateTime revTime;
        private int reason;
        #endregion
        #region Public properties
        /// <summary>
        /// Gets the serial number of revoked certificate
        /// </summary>
        public string SerialNumber
        {
            get { return serialNumber; }
            // Only the serial number can be changed after construction. The revocation time and
            // reason come only from the copy constructor or from native data.
            set { serialNumber = value; }
        }
        /// <summary>
        /// Gets UTC time of revocation
        /// </summary>
        public DateTime RevTime
        {
            get { return revTime; }
        }
        /// <summary>
        /// Gets reason of revocation (see. RFC 2459/3280 5.3.1)
        /// </summary>
        public virtual int Reason
        {
            get { return reason; }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a <c>RevCert</c> instance
        /// </summary>
        /// <param name="revcert">current instance is based on this <see cref="RevCert"/> object.</param>
        public RevCert(RevCert revcert)
        {
            if (revcert == null)
                throw new ArgumentNullException("revcert");
            this.serialNumber = revcert.serialNumber;
            this.revTime = revcert.revTime;
            this.reason = revcert.reason;
        }
        /// <summary>
        /// Initializes a <c>RevCert</c> object using the specified <see cref="VcertInterop.revcert_t"/> object.
        /// </summary>
        internal RevCert(VcertInterop.revcert_t rev)
        {
            this._Set(rev);
        }
        #endregion
        #region Internal members
        /// <summary>
        /// Fills up this instance of the <see cref="RevCert"/> using the values 
        /// of <see cref="VcertInterop.revcert_t"/>.
        /// </summary>
        internal void _Set(VcertInterop.revcert_t rev)
        {
            this.serialNumber = rev.serialNumber;
            // The native revtime is a time_t value converted through VcertInterop. The RevTime
            // property documents the result as UTC.
            this.revTime = VcertInterop.Time_T2DateTime(rev.revtime);
            this.reason = rev.reason;
        }
        /// <summary>
        /// Fills up the <see cref="VcertInterop.revcert_t"/> structure using the current values of this <see cref="RevCert"/> instance.
        /// </summary>
        internal void _Fill(ref VcertInterop.revcert_t rev)
        {
            rev.serialNumber = this.serialNumber;
            // This converts back to time_t for the native side. It relies on the same conversion
            // pair as _Set.
            rev.revtime = VcertInterop.DateTime2Time_T(this.revTime);
            rev.reason = this.reason;
        }
        #endregion
    }
    /// <summary>
    /// A collection of revocation reason instances.
    /// </summary>
    public class RevCertCollection :
        System.Collections.CollectionBase,
        System.Collections.Generic.IEnumerable<RevCert>
    {
        #region Private fields
        private bool _readOnly;
        #endregion
        #region Properties
        /// <summary>
        /// Gets the <see cref="RevCert"/> in the collection at the specified index.
        /// </summary>
        public RevCert this[int index]
        {
            get
            {
                // The cast is safe because every add path only ever puts RevCert instances into
                // InnerList.
                return (RevCert)InnerList[index];
            }
        }
        /// <summary>
        /// Gets the <see cref="RevCert"/> in the collection
        /// with the specified serial number.
        /// </summary>
        public RevCert this[string serial]
        {
            get
            {
                // A null serial throws ArgumentNullException from IndexOf, and a serial that is
                // not found gives null.
                var n = IndexOf(serial);
                if (n == -1) return null;
                return (RevCert)InnerList[n];
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a <c>RevCertCollection</c> object.
        /// </summary>
        internal RevCertCollection() { _readOnly = false; }
        /// <summary>
        /// Initializes a <c>RevCertCollection</c> object using the specified array of <see cref="VcertInterop.revcert_t"/> objects.
        /// </summary>
        internal RevCertCollection(VcertInterop.revcert_t[] revs)
            : this()
        {
            // A collection built from native revocation entries is always read-only. It stays
            // read-only even when revs is null.
            _readOnly = true;
            if (revs == null)
                return;

            // Populate this collection
            for (var i = 0; i < revs.Length; i++)
                InnerList.Add(new RevCert(revs[i]));
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Adds a new revocation reason to the end of the <see cref="RevCertCollection"/>.
        /// </summary>
        public int Add(RevCert rev)
        {
            if (rev == null) throw new ArgumentNullException("rev");
            // The read-only check here throws NotSupportedException, while PolicyCollection throws
            // InvalidOperationException for the same case.
            if (_readOnly)
                throw new NotSupportedException("RevCerts are read only");
            return InnerList.Add(rev);
        }
        /// <summary>
        /// Adds the elements of an array of revocation certificates to the end of the <see cref="RevCertCollection"/>.
        /// </summary>
        public void AddRange(RevCert[] revs)
        {
            if (revs == null) throw new ArgumentNullException("revs");
            if (_readOnly)
                throw new NotSupportedException("RevCerts are read only");
            // Array elements are added without null checks, unlike Add.
            for (var i = 0; i < revs.Length; i++)
                InnerList.Add(revs[i]);
        }
        /// <summary>
        /// Copies the elements of a collection of revocation certificates to the end of the <see cref="RevCertCollection"/>.
        /// </summary>
        public void AddRange(RevCertCollection collection)
        {
            if (collection == null) throw new ArgumentNullException("collection");
            if (_readOnly)
                throw new NotSupportedException("RevCerts are read only");
            // This reads the source through its indexer, so passing the collection to itself keeps
            // growing while the loop reads Count again each time.
            for (var i = 0; i < collection.InnerList.Count; i++)
                InnerList.Add(collection[i]);
        }
        /// <summary>
        /// Determines whether an element is in the <see cref="RevCertCollection"/>.
        /// </summary>
        public bool Contains(RevCert rev)
        {
            return !(IndexOf(rev) == -1);
        }
        /// <summary>
        /// Determines whether an element is in the <see cref="RevCertCollection"/>.
        /// </summary>
        public bool Contains(string serial)
        {
            return !(IndexOf(serial) == -1);
        }
        /// <summary>
        /// Copies the entire <see cref="RevCertCollection"/> to a compatible one-dimensional array of
        /// <see cref="RevCert"/> instances, starting at the specified index of the target array.
        /// </summary>
        public void CopyTo(RevCert[] revs, int index)
        {
            if (revs == null) throw new ArgumentNullException("revs");
            InnerList.CopyTo(revs, index);
        }
        /// <summary>
        /// Searches for the specified <see cref="RevCert"/> object and returns the
        /// zero-based index of the first occurrence within the <see cref="RevCertCollection"/>.
        /// </summary>
        public int IndexOf(RevCert revcert)
        {
            if (revcert == null) throw new ArgumentNullException("revcert");
            for (var i = 0; i < InnerList.Count; i++)
            {
                // RevCert does not override Equals, so this matches by reference and not by serial
                // number.
                if (((RevCert)InnerList[i]).Equals(revcert)) return i;
            }
            return -1;
        }
        /// <summary>
        /// Searches for the specified <see cref="RevCert"/> object and returns the
        /// zero-based index of the first occurrence within the <see cref="RevCertCollection"/>.
        /// </summary>
        public int IndexOf(string serial)
        {
            if (serial == null) throw new ArgumentNullException("serial");
            for (var i = 0; i < InnerList.Count; i++)
            {
                // This is an exact ordinal comparison against the serial string as stored.
                if (((RevCert)InnerList[i]).SerialNumber == serial) return i;
            }
            return -1;
        }
        /// <summary>
        /// Inserts an element into the <see cref="RevCertCollection"/> at the specified index.
        /// </summary>
        public void Insert(int index, RevCert rev)
        {
            if (rev == null) throw new ArgumentNullException("rev");
            if (_readOnly)
                throw new NotSupportedException("RevCerts are read only");
            InnerList.Insert(index, rev);
        }
        /// <summary>
        /// Removes the first occurrence of a specific <see cref="RevCert"/> from the <see cref="RevCertCollection"/>.
        /// </summary>
        public void Remove(RevCert rev)
        {
            if (rev == null) throw new ArgumentNullException("rev");
            if (_readOnly)
                throw new NotSupportedException("RevCerts are read only");
            // InnerList.Remove uses reference equality here and does nothing if the item is not
            // present.
            InnerList.Remove(rev);
        }
        /// <summary>
        /// Removes the first occurrence of <see cref="RevCert"/> with specified 
        /// serial number from the <see cref="RevCertCollection"/>.
        /// </summary>
        public void Remove(string serial)
        {
            if (serial == null) throw new ArgumentNullException("serial");
            if (_readOnly)
                throw new NotSupportedException("RevCerts are read only");
            var index = IndexOf(serial);
            if (index == -1) return;
            InnerList.RemoveAt(index);
        }
        #endregion
        #region IEnumerable Members

        IEnumerator<RevCert> System.Collections.Generic.IEnumerable<RevCert>.GetEnumerator()
        {
            // Cast wraps the non-generic list. Changing the collection while enumerating it throws
            // InvalidOperationException.
            return System.Linq.Enumerable.Cast<RevCert>(InnerList).GetEnumerator();
        }
        #endregion
        #region Internal members
        /// <summary>
        /// This returns IntPtr.Zero when the collection is empty. Otherwise it returns Count
        /// consecutive revcert_t structures, which the caller must release with _Free(Count, ptr).
        /// </summary>
        internal IntPtr _Get()
        {
            if (InnerList.Count < 1) return IntPtr.Zero;
            var size = Marshal.SizeOf(new VcertInterop.revcert_t());
            var buffer = Marshal.AllocHGlobal(InnerList.Count * size);
            Marshal.WriteByte(buffer, 0);
            var p = buffer;
            for (var i = 0; i < InnerList.Count; i++)
            {
                var t = new VcertInterop.revcert_t();
                ((RevCert)InnerList[i])._Fill(ref t);
                // fDeleteOld is false: the block comes straight from AllocHGlobal and holds no
                // earlier structure to free.
                Marshal.StructureToPtr(t, p, false);
                p += size;
            }
            return buffer;
        }
        internal static void _Free(uint num, IntPtr p)
        {
            // num is unsigned, so "<= 0" only catches zero.
            if (num <= 0 || p == IntPtr.Zero) return;
            var size = Marshal.SizeOf(typeof(VcertInterop.revcert_t));
            var x = p;
            for (var t = 0U; t < num; t++)
            {
                Marshal.DestroyStructure(x, typeof(VcertInterop.revcert_t));
                // The pointer advances by the same structure size that _Get used, so the loop
                // destroys the same elements it wrote.
                x += size;
            }
            Marshal.FreeHGlobal(p);
        }
        #endregion
    }
}
