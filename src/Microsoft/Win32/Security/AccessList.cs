/*
 * Holds a native ACL and presents its entries as a read-only collection of AccessEntry values,
 * each read afresh through GetAce. SetEntry merges one explicit entry in with SetEntriesInAclA,
 * swaps the result in with Assign and then calls Commit; Clear and EndUpdate also end in Commit.
 * Commit passes the list to OnAclChange, which the owning SecuredObject sets so the ACL is written
 * back, unless BeginUpdate has turned on batch mode.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections;
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Microsoft.Win32.Security
{
	public abstract partial class AccessList : ICloneable, ICollection
	{
		/// <summary>
		/// Set by SecuredObject.GetList; a list built without it, such as a clone, never writes its
		/// changes anywhere.
		/// </summary>
		internal AclChangeHandler OnAclChange;
		/// <summary>
		/// Null means a null ACL, which IsNull reports; a non-null ACL with no entries is what
		/// Empty reports instead.
		/// </summary>
		internal unsafe _ACL			   	*m_pAcl;
		internal bool					isDacl;
		internal bool					batch;
		internal bool					inhFromParent;
		internal AccessEntry[]			aces;

		public abstract Object Clone();	

		internal unsafe AccessList(_ACL *pAcl, bool bDacl) 
		{
			m_pAcl = null;							
			isDacl = bDacl;
			batch = false;
			inhFromParent = false;
			Assign(pAcl);
		}

		internal unsafe void Assign(_ACL *pAcl)
		{
			if (m_pAcl != null) 
			{
				Module.LocalFree(m_pAcl);
			}
			// The previously held ACL has been freed above before this replaces it; inhFromParent
			// is then recomputed for the entries now held.
			m_pAcl = Module.ay(pAcl);
			CheckInheritance();
		}

		/// <summary>
		/// Sets inhFromParent when some entry of the held ACL carries the Inherited flag.
		/// </summary>
		internal unsafe void CheckInheritance()
		{
			void* pAce;

			inhFromParent = false;
			// Stops at the first entry carrying Inherited (0x10); entries GetAce fails on are
			// skipped, and a null ACL has Count 0 so the loop never runs.
			for (uint index = 0; (index < Count) && !inhFromParent; index++)
			{
				if (Module.GetAce(m_pAcl, index, &pAce) != 0)
					inhFromParent = (((_ACE_HEADER*) pAce)->AceFlags & (byte) AceInheritanceFlags.Inherited) != 0;
			}
		}

		/// <summary>
		/// Applies one explicit entry for the trustee to the held ACL through SetEntriesInAclA,
		/// holds the result and reports the change.
		/// </summary>
		internal unsafe void SetEntry(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance, _ACCESS_MODE mode)
		{
			_EXPLICIT_ACCESS_A access;
			AclPtr newAcl;
			uint ret;

			access.grfAccessPermissions = (uint) rights;
			access.grfAccessMode = mode;
			access.grfInheritance = (uint) inheritance;
			Module.BuildTrusteeWithSidA(&access.Trustee, trustee.m_pSid);
			Module.CreateAclPtr(&newAcl, 0);
			// Asks for a new ACL made of the held one plus this single entry; a nonzero result is
			// the Win32 error code.
			ret = Module.SetEntriesInAclA(1, &access, m_pAcl, Module.GetAclAddress(&newAcl));
			if (ret != 0)
				throw new Win32Exception((int) ret);
			// The holder is freed in finally even if Assign throws, and only after Assign has
			// taken the new ACL.
			try
			{
				Assign(Module.GetAcl(&newAcl));
			}
			finally
			{
				Module.FreeAclPtr(&newAcl);
			}
			Commit();
		}

		public virtual unsafe int Count
		{
			get
			{
				return (m_pAcl == null) ? 0 : m_pAcl->AceCount;
			}
		}

		public virtual unsafe AccessEntry this[int index]
		{
			get
			{
				void* pAce;

				if ((index < 0) || (index >= this.Count))
					throw new ArgumentOutOfRangeException("index");
				// GetAce returns zero on failure, with the reason in GetLastError; every entry is
				// read through the _ACCESS_ALLOWED_ACE layout, its real type coming from the
				// header.
				if (Module.GetAce(m_pAcl, (uint) index, &pAce) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				return new AccessEntry((_ACCESS_ALLOWED_ACE*) pAce);
			}
		}

		internal void Commit()
		{
			if ((batch == false) && (OnAclChange != null))
			{
				OnAclChange(this);
			}
		}

		/// <include file='doc\AccessList.uex' path='docs/doc[@for="AccessList.Remove"]/*' />
		/// <devdoc>
		///    <para>Remove at the specified index</para>
		/// </devdoc>
		internal virtual unsafe void RemoveAt(int index)
		{			
			if (m_pAcl != null && (index >= 0) && (index < this.Count)) 
			{
				// Unlike SetEntry and Clear, no Commit follows, so the removal reaches the object
				// only when a later Commit writes the ACL.
				Module.DeleteAce(m_pAcl, (uint) index);				
			} 
			else 
			{
				throw new ArgumentOutOfRangeException("index");
			}
		}

		/// <include file='doc\AccessList.uex' path='docs/doc[@for="AccessList.BeginUpdate"]/*' />
		/// <devdoc>
		///    <para>Performs atomic operations</para>
		/// </devdoc>
		public void BeginUpdate()
		{
			batch = true;
		}

		/// <include file='doc\AccessList.uex' path='docs/doc[@for="AccessList.EndUpdate"]/*' />
		/// <devdoc>
		///    <para>Ends a batch operations</para>
		/// </devdoc>
		public void EndUpdate()
		{
			batch = false;
			Commit();
		}
		
		public virtual IEnumerator GetEnumerator()
		{
			int index;		
			int realCount = Count;

			// The entries are copied into a snapshot, so later changes to the ACL do not show in
			// an enumeration already begun.
			aces = new AccessEntry[realCount];

			for(index = 0; index < realCount; index++)
				aces[index] = this[index];

			return aces.GetEnumerator();
		}

		public virtual void CopyTo(System.Array array, int index)
		{
			int i;
			int realCount = Count;

			if (null == array)
				throw new ArgumentNullException("array");
			
			// Example: an array of length 5 with index 2 has room for 3 entries, so Count 3 fits
			// and Count 4 throws.
			if ((array.Length - index) < realCount)
				throw new ArgumentException("Not enough space in destination array to perform Copy");

			if (array.Rank != 1)
				throw new ArgumentException("Cannot Copy into multidimensional array.");

			if (index < 0)
				throw new ArgumentOutOfRangeException("index");

			for(i = 0; i < realCount; i++)
				array.SetValue(this[i], index + i);
		}
		
		public virtual unsafe bool IsNull
		{
			get 
			{
				return m_pAcl == null;
			}
		}

		public virtual bool IsSynchronized 
		{
			get 
			{
				return false;
			}
		}

		public virtual Object SyncRoot
		{
			get 
			{
				throw new NotImplementedException();
			}
		}

		public virtual bool InheritFromParent
		{
			get 
			{
				return inhFromParent;
			}
		}

		public virtual unsafe bool Empty
		{
			get 
			{
				return (m_pAcl != null) && (Count == 0);
			}
		}
		
		public virtual unsafe void Clear() 
		{			
			Module.LocalFree(m_pAcl);
			m_pAcl = null;
			inhFromParent = false;
			Commit();
		}
	}
}
