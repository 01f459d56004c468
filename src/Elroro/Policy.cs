using System;
using System.Collections.Generic;
using System.Linq;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Runtime.InteropServices;

namespace CYRIBEX.Crypto.Elroro
{
    /// <summary>
    /// This class represents policy for certificate (see also RFC 3280)
    /// </summary>
    public class Policy
    {
        #region Constructors
        /// <summary>
        /// Initializes a <c>Policy</c> object.
        /// </summary>
        public Policy()
        {
            Oid = null;
            OrganizationName = null;
            NoticeNumber = 0;
            Text = null;
        }

        /// <summary>
        /// Initializes a <c>Policy</c> object using the specified <see cref="Policy"/> object.
        /// </summary>
        public Policy(Policy policy)
        {
            if(policy == null)
                throw new ArgumentNullException("policy");
            // This copies the four values one by one. It shares the string references, which is
            // fine because strings are immutable.
            this.Oid = policy.Oid;
            this.OrganizationName = policy.OrganizationName;
            this.NoticeNumber = policy.NoticeNumber;
            this.Text = policy.Text;
        }
        /// <summary>
        /// Initializes a <c>Policy</c> object using the specified <see cref="VcertInterop.policy_t"/> object.
        /// </summary>
        internal Policy(VcertInterop.policy_t pol)
        {
            this._Set(pol);
        }
        /// <summary>
        /// Initializes a <c>Policy</c> object using the specified OID.
        /// </summary>
        internal Policy(string oid)
        {
            // A null OID is rejected because GetHashCode calls Oid.GetHashCode and IndexOf(string)
            // compares on Oid.
            if(oid == null)
                throw new ArgumentNullException("oid");
            this.Oid = oid;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets object ID.
        /// </summary>
        public string Oid { get; set; }
        /// <summary>
        /// Gets or sets notice number.
        /// </summary>
        public int NoticeNumber { get; set; }
        /// <summary>
        /// Gets the name of this policy.
        /// </summary>
        public virtual string Name { get { return this.Oid; } }
        /// <summary>
        /// Gets or sets the name of the organization.
        /// </summary>
        public string OrganizationName { get; set; }
        /// <summary>
        /// Gets or sets text of the policy.
        /// </summary>
        public string Text { get; set; }
        #endregion

        #region Internal Members
        /// <summary>
        /// Fills up this instance of the <see cref="Policy"/> using the values 
        /// of <see cref="VcertInterop.policy_t"/>.
        /// </summary>
        internal void _Set(VcertInterop.policy_t pol)
        {
            // This copies from the marshaled structure. The strings are managed copies made by the
            // marshaler.
            this.Oid = pol.oid;
            this.NoticeNumber = pol.not_num;
            this.OrganizationName = pol.orgName;
            this.Text = pol.text;
        }
        /// <summary>
        /// Fills up the <see cref="VcertInterop.policy_t"/> structure using the current values of this <see cref="Policy"/> instance.
        /// </summary>
        internal void _Fill(ref VcertInterop.policy_t pol)
        {
            pol.oid = this.Oid;
            pol.not_num = this.NoticeNumber;
            pol.orgName = this.OrganizationName;
            pol.text = this.Text;
        }
        #endregion

        /// <summary>
        /// Sets values for internal marshaling structure
        /// </summary>
        /// <param name="pol"></param>
        internal void _Fill(ref VcertInterop.policy_tt pol)
        {
            // Each StringToHGlobalAnsi result is unmanaged memory owned by the caller of this
            // method, and it must be freed with FreeHGlobal. A null property gives IntPtr.Zero.
            pol.oid = Marshal.StringToHGlobalAnsi(this.Oid);
            pol.not_num = this.NoticeNumber;
            pol.orgName = Marshal.StringToHGlobalAnsi(this.OrganizationName);
            pol.text = Marshal.StringToHGlobalAnsi(this.Text);
        }
        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is equal to the current <see cref="Policy"/>
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var that = obj as Policy;
            // Equality uses only Oid and OrganizationName. NoticeNumber and Text are ignored, so
            // two policies with different texts still count as equal.
            return that != null && Oid == that.Oid && OrganizationName == that.OrganizationName;
        }
        /// <summary>
        /// Returns the hash code for the current <see cref="Policy"/> object.
        /// </summary>
        public override int GetHashCode()
        {
            // This throws NullReferenceException when Oid is null, which can happen after the
            // default constructor or after setting Oid to null.
            return Oid.GetHashCode();
        }
    }

    /// <summary>
    /// The <see cref="PolicyCollection"/> is a simple collection of <see cref="Policy"/> type items
    /// </summary>
    public class PolicyCollection : ICollection<Policy>
    {
        #region Private Fields
        const string _readOnly = "Collection is readonly";
        // Collection can be fixed
        readonly bool readOnly;
        // Inner IList<Policy>
        readonly IList<Policy> innerList = new List<Policy>();
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a <c>PolicyCollection</c> object.
        /// </summary>
        internal PolicyCollection()
        {
            this.readOnly = false;
        }

        /// <summary>
        /// Initializes a <c>PolicyCollection</c> object using the specified array of <see cref="VcertInterop.policy_t"/> objects.
        /// </summary>
        internal PolicyCollection(VcertInterop.policy_t[] pols)
            : this()
        {
            // A collection built from native data is always read-only. Even a null array gives an
            // empty, read-only collection.
            this.readOnly = true;
            if(pols == null)
                return;

            // Populate this collection
            foreach(var p in pols)
                this.innerList.Add(new Policy(p));
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets a <see cref="Policy"/> at the specified zero-based index in the collection.
        /// </summary>
        public Policy this[int index]
        {
            get { return this.innerList[index]; }
        }

        /// <summary>
        /// Gets a <see cref="Policy"/> of the specified name in the collection.
        /// </summary>
        public Policy this[string oid]
        {
            get
            {
                var index = this.IndexOf(oid);
                // A missing OID gives null instead of an exception. The string indexer throws
                // ArgumentNullException for a null key.
                return index == -1 ? null : this.innerList[index];
            }
        }
        #endregion

        #region ICollection<Policy> Implementation
        public IEnumerator<Policy> GetEnumerator()
        {
            return this.innerList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Adds a <see cref="Policy"/> to this collection.
        /// </summary>
        public void Add(Policy policy)
        {
            if(policy == null)
                throw new ArgumentNullException("policy");
            // The null check comes before the read-only check, so a null argument reports
            // ArgumentNullException even on a read-only collection.
            this.VerifyNonReadonly();
            this.innerList.Add(policy);
        }
        /// <summary>
        /// Removes all <see cref="Policy"/> objects from this collection.
        /// </summary>
        public void Clear()
        {
            this.VerifyNonReadonly();
            this.innerList.Clear();
        }

        /// <summary>
        /// Determines whether an element is in the collection, by comparing elements in the collection with the given <see cref="Policy"/>.
        /// </summary>
        /// <param name="pol">The <see cref="Policy"/> to locate in this collection. The value can be <b>null</b>.</param>
        /// <returns><b>true</b> if <i>pol</i> is found in this collection; otherwise <b>false</b>.</returns>
        public bool Contains(Policy pol)
        {
            // This goes through IndexOf(Policy), which throws for null even though the
            // documentation for pol says null is allowed.
            return !(this.IndexOf(pol) == -1);
        }

        /// <summary>
        /// Copies the entire collection to a compatible one-dimensional <see cref="Array"/>, starting at the specified destination <paramref name="index"/> of the target <paramref name="policies"/> array.
        /// </summary>
        /// <param name="policies">The one-dimensional <see cref="Array"/> that is the destination of the <see cref="Policy"/> objects copied from this collection.</param>
        /// <param name="index">The zero-based index in a destination <i>policies</i> to start the copying action.</param>
        public void CopyTo(Policy[] policies, int index)
        {
            if(policies == null)
                throw new ArgumentNullException("policies");
            this.innerList.CopyTo(policies, index);
        }

        /// <summary>
        /// Gets the number of <see cref="Policy"/> objects contained in this collection.
        /// </summary>
        public int Count
        {
            get { return this.innerList.Count; }
        }

        /// <summary>
        /// Is this collection readonly?
        /// </summary>
        public bool IsReadOnly
        {
            get { return this.readOnly; }
        }

        /// <summary>
        /// Removes the first occurrence of the specified <paramref name="policy"/> <see cref="Policy"/> object.
        /// </summary>
        public bool Remove(Policy policy)
        {
            if(policy == null)
                throw new ArgumentNullException("policy");
            this.VerifyNonReadonly();
            return this.innerList.Remove(policy);
        }
        #endregion

        /// <summary>
        /// Adds the specified <paramref name="policy"/> to this collection.
        /// </summary>
        /// <param name="policy">Policy oid</param>
        public void Add(string policy)
        {
            if(policy == null)
                throw new ArgumentNullException("policy");
            this.VerifyNonReadonly();
            this.innerList.Add(new Policy(policy));
        }

        /// <summary>
        /// Adds the specified <paramref name="policies"/> to this collection.
        /// </summary>
        /// <param name="policies">The collection of <see cref="Policy"/> objects to add to this collection.</param>
        public void AddRange(IEnumerable<Policy> policies)
        {
            if(policies == null)
                throw new ArgumentNullException("policies");
            this.VerifyNonReadonly();
            foreach(var p in policies)
            {
                // Items are not checked for null here, unlike Add. A null element would later make
                // IndexOf throw a NullReferenceException when it calls Equals on it.
                this.innerList.Add(p);
            }
        }

        /// <summary>
        /// Determines whether an element is in the collection, by comparing elements in the collection with the given oid.
        /// </summary>
        /// <param name="oid">The Oid to locate in this collection. The value can be <b>null</b>.</param>
        /// <returns><b>true</b> if <i>oid</i> is found in this collection; otherwise <b>false</b>.</returns>
        public bool Contains(string oid)
        {
            // This throws ArgumentNullException for a null oid, even though the documentation says
            // null is allowed.
            return !(this.IndexOf(oid) == -1);
        }
        /// <summary>
        /// Searches for the specified <see cref="Policy"/> and returns the zero-based index of the first occurrence within this collection.
        /// </summary>
        /// <param name="policy">The <see cref="Policy"/> to locate. The value can be <b>null</b>.</param>
        /// <returns>
        /// The zero-based index of the first occurrence of <i>policy</i> within this collection, if found; otherwise, -1.
        /// </returns>
        /// <remarks>
        /// The collection is searched forward from beginning to end. The list is not sorted before the search.
        /// </remarks>
        public int IndexOf(Policy policy)
        {
            if(policy == null)
                throw new ArgumentNullException("policy");
            for(var i = 0; i < this.innerList.Count; i++)
            {
                // This uses Policy.Equals, so a match needs the same Oid and OrganizationName, not
                // the same instance.
                if(this.innerList[i].Equals(policy))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Searches for the specified <paramref name="oid"/> and returns the zero-based index of the first occurrence within this collection.
        /// </summary>
        /// <returns>
        /// The zero-based index of the first occurrence of <i>oid</i> within this collection, if found; otherwise, -1.
        /// </returns>
        /// <remarks>
        /// The collection is searched forward from beginning to end. The list is not sorted before the search.
        /// </remarks>
        public int IndexOf(string oid)
        {
            if(oid == null)
                throw new ArgumentNullException("oid");
            for(var i = 0; i < this.innerList.Count; i++)
            {
                // This is an ordinal string comparison, so OIDs must match exactly.
                if(this.innerList[i].Oid == oid)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Inserts the specified <paramref name="policy"/> to this collection at the specified zero-based <paramref name="index"/>.
        /// </summary>
        public void Insert(int index, Policy policy)
        {
            if(policy == null)
                throw new ArgumentNullException("policy");
            this.VerifyNonReadonly();
            this.innerList.Insert(index, policy);
        }
        /// <summary>
        /// Removes the <see cref="Policy"/> with the specified <paramref name="oid"/> from the collection.
        /// </summary>
        public void Remove(string oid)
        {
            if(oid == null)
                throw new ArgumentNullException("oid");
            this.VerifyNonReadonly();
            var index = this.IndexOf(oid);
            // Removing an OID that is not present does nothing. Only the first match is removed,
            // so duplicates stay.
            if(index == -1)
                return;

            this.innerList.RemoveAt(index);
        }

        /// <summary>
        /// This returns IntPtr.Zero for an empty collection. Otherwise it returns one block of
        /// Count consecutive policy_t structures, which the caller must release with _Free using
        /// the same count.
        /// </summary>
        internal IntPtr _Get()
        {
            if(innerList.Count < 1)
                return IntPtr.Zero;
            var size = Marshal.SizeOf(new VcertInterop.policy_t());
            // The block size is Count times the size of one structure. For example, 3 policies at
            // 16 bytes each take 48 bytes.
            var buffer = Marshal.AllocHGlobal(innerList.Count * size);
            Marshal.WriteByte(buffer, 0);
            var p = buffer;
            foreach (var x in innerList)
            {
                var t = new VcertInterop.policy_t();
                x._Fill(ref t);
                // fDeleteOld is false because the memory is freshly allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(t, p, false);
                // The pointer moves forward by exactly one structure size, so the layout matches
                // what _Free walks through.
                p += size;
            }
            return buffer;
        }
        /// <summary>
        /// num must be the count that was passed to _Get. DestroyStructure frees the strings inside
        /// each element, and FreeHGlobal then frees the block.
        /// </summary>
        internal static void _Free(int num, IntPtr p)
        {
            // A zero or negative count, or a null pointer, frees nothing.
            if (num <= 0 || p == IntPtr.Zero) return;
            var size = Marshal.SizeOf(typeof(VcertInterop.policy_t));
            var x = p;
            for (var t = 0; t < num; t++)
            {
                Marshal.DestroyStructure(x, typeof(VcertInterop.policy_t));
                // IntPtr arithmetic keeps the whole address in a 64-bit process, as _Get does.
                x += size;
            }
            Marshal.FreeHGlobal(p);
        }
        /// <summary>
        /// Verify mutable access
        /// </summary>
        private void VerifyNonReadonly()
        {
            if (this.readOnly)
                throw new InvalidOperationException(_readOnly);
        }
    }
}
