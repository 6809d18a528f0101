/*
 * Permission list over a DACL whose grant, set and deny methods each become one SetEntry call with
 * GRANT_ACCESS, SET_ACCESS or DENY_ACCESS, leaving SetEntriesInAclA to merge that entry with the
 * held ACL as the mode asks. The AccessEntry overloads pass on its trustee, rights and inheritance
 * only.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Microsoft.Win32.Security
{
	public partial class PermissionsList : AccessList
	{
		internal unsafe PermissionsList(_ACL* pAcl) : base(pAcl, true)
		{
		}

		public override unsafe Object Clone()
		{
			// As with AuditingList.Clone, the result has no OnAclChange handler.
			return new PermissionsList(m_pAcl);
		}
		
		public void GrantAccess(AccessEntry ace)
		{		
			GrantAccess(ace.Trustee, ace.Rights, ace.Inheritance);
		}

		public void SetAccess(AccessEntry ace)
		{		
			SetAccess(ace.Trustee, ace.Rights, ace.Inheritance);
		}

		public void DenyAccess(AccessEntry ace)
		{		
			DenyAccess(ace.Trustee, ace.Rights, ace.Inheritance);
		}

		public void GrantAccess(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance)
		{
			SetEntry(trustee, rights, inheritance, _ACCESS_MODE.GRANT_ACCESS);
		}

		public void SetAccess(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance)
		{
			SetEntry(trustee, rights, inheritance, _ACCESS_MODE.SET_ACCESS);
		}

		public void DenyAccess(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance)
		{
			SetEntry(trustee, rights, inheritance, _ACCESS_MODE.DENY_ACCESS);
		}
	}
}
