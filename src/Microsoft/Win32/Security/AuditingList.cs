/*
 * Audit list over a SACL: each setter becomes one SetEntry call with SET_AUDIT_SUCCESS or
 * SET_AUDIT_FAILURE, and the AccessEntry overloads pass on only its trustee, rights and
 * inheritance.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Microsoft.Win32.Security
{
	public partial class AuditingList : AccessList
	{
		internal unsafe AuditingList(_ACL* pAcl) : base(pAcl, false)
		{
		}

		public override unsafe Object Clone()
		{
			// The clone is built over the same m_pAcl value through Assign but gets no OnAclChange
			// handler, so its changes are not written back.
			return new AuditingList(m_pAcl);
		}

		public void SetAuditSuccess(AccessEntry ace)
		{		
			SetAuditSuccess(ace.Trustee, ace.Rights, ace.Inheritance);
		}

		public void SetAuditFailure(AccessEntry ace)
		{		
			SetAuditFailure(ace.Trustee, ace.Rights, ace.Inheritance);
		}

		public void SetAuditSuccess(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance)
		{
			SetEntry(trustee, rights, inheritance, _ACCESS_MODE.SET_AUDIT_SUCCESS);
		}

		public void SetAuditFailure(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance)
		{
			SetEntry(trustee, rights, inheritance, _ACCESS_MODE.SET_AUDIT_FAILURE);
		}
	}
}
