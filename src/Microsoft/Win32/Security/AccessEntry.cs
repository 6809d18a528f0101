/*
 * Describes one access control entry as its rights mask, inheritance flags, ACE type and trustee,
 * all fixed at construction and exposed through read-only properties. An entry comes from a
 * caller, with its type left Invalid, from a native ACE read by the AccessList indexer, or from an
 * explicit-access record. The list setters that take an entry use only its trustee, rights and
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
	public partial class AccessEntry
	{
		internal AccessRights			m_rights;
		internal WindowsUser			m_trustee;
		internal AceInheritanceFlags	m_inheritance;
		internal AceType				m_type;
	
		public AccessEntry(WindowsUser trustee, AccessRights rights, AceInheritanceFlags inheritance)
		{
			m_trustee = trustee;
			m_rights = rights;
			m_inheritance = inheritance;
			// Invalid (-1) marks a caller-built entry; the AuditingList and PermissionsList
			// setters never read Type.
			m_type = AceType.Invalid;
		}

		internal unsafe AccessEntry(_ACCESS_ALLOWED_ACE* pAce)
		{
			m_rights = (AccessRights) pAce->Mask;
			m_inheritance = (AceInheritanceFlags) pAce->Header.AceFlags;
			m_type = (AceType) pAce->Header.AceType;
			m_trustee = new WindowsUser((_SID*)&pAce->SidStart);
		}
		
		internal unsafe AccessEntry(_EXPLICIT_ACCESS_A* pAce)
		{
			m_rights = (AccessRights) pAce->grfAccessPermissions;
			m_inheritance = (AceInheritanceFlags) pAce->grfInheritance;
			m_type = (AceType) pAce->grfAccessMode;
			// ptstrName is read as a SID pointer, so the trustee must have been built by SID, as
			// BuildTrusteeWithSidA does in SetEntry.
			m_trustee = new WindowsUser((_SID*)pAce->Trustee.ptstrName);
		}
		
		public AccessRights Rights 
		{
			get 
			{
				return m_rights;
			}
		}
		
		public AceInheritanceFlags Inheritance 
		{
			get 
			{
				return m_inheritance;
			}
		}
		
		public AceType Type 
		{
			get 
			{
				return m_type;
			}
		}

		public WindowsUser Trustee 
		{
			get 
			{
				return m_trustee;
			}
		}
	}

	/// <summary>
	/// The flags of an ACE: how it is inherited, and for an audit entry what it audits.
	/// </summary>
	[Flags]
	public enum AceInheritanceFlags
	{
		None =					0x00,
		ObjectInherit =			0x01,
		ContainerInherit =		0x02,
		NoPropagateInherit =	0x04,
		InheritOnly =			0x08,
		Inherited =				0x10,
		SuccessfulAccess =		0x40,
		FailedAccess =			0x80,
	}

	public enum AceType
	{
		AccessAllowed =			0,
		AccessDenied =			1,
		SystemAudit =			2,
		SystemAlarm =			3,
		Invalid =				-1,
	}
}
