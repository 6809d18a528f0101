/*
 * Declares the native Windows security layouts, their enums and small single-field holder structs
 * for the interop helpers in Module. The pointer holders (SidPtr, StringPtr, AclPtr, TokenUserPtr,
 * SecurityDescriptorPtr) each own one LocalAlloc block through Module's Create, Alloc, Free and
 * Detach helpers. MString and CAccessToken are read by those helpers as raw arrays of
 * pointer-sized slots, so their field order is part of the contract. The Win32 structs must match
 * the native field order and sizes, because pointers to them are passed straight to advapi32 and
 * kernel32.
 */
using System;

namespace Microsoft.Win32.Security
{
	unsafe struct SidPtr
	{
		public Microsoft.Win32._SID* pointer;
	}

	unsafe struct StringPtr
	{
		public sbyte* pointer;
	}

	unsafe struct AclPtr
	{
		public Microsoft.Win32._ACL* pointer;
	}

	unsafe struct TokenUserPtr
	{
		public Microsoft.Win32._TOKEN_USER* pointer;
	}

	unsafe struct SecurityDescriptorPtr
	{
		public Microsoft.Win32._SECURITY_DESCRIPTOR* pointer;
	}

	struct StringRoot
	{
		public IntPtr handle;
	}

	/// <summary>
	/// A native holder for a name, made by Module.ai and released by Module.aj: slot 0 is the
	/// HGlobal ANSI copy, slot 1 (handle) the GCHandle of the managed string.
	/// </summary>
	unsafe struct MString
	{
		/// <summary>
		/// FreeString, GetAnsiString, GetManagedString and AssignString read this struct as an
		/// IntPtr array, with ansi as slot 0 and handle as slot 1, so these two fields must keep
		/// this order.
		/// </summary>
		public sbyte* ansi;
		public void* handle;
	}

	/// <summary>
	/// A token handle and its LocalAlloc'd privileges, as ReleaseAccessToken and AdjustPrivileges
	/// read them.
	/// </summary>
	unsafe struct CAccessToken
	{
		/// <summary>
		/// ReleaseAccessToken and AdjustPrivileges cast the struct to void** and read token as slot
		/// 0 and privileges as slot 1, so reordering breaks both.
		/// </summary>
		public void* token;
		public Microsoft.Win32._TOKEN_PRIVILEGES* privileges;
	}
}

namespace Microsoft.Win32
{
	enum _TRUSTEE_FORM
	{
		/// <summary>
		/// Members count up from zero in order, so inserting or reordering members here or in the
		/// enums below changes the numbers passed to the native API.
		/// </summary>
		TRUSTEE_IS_SID,
		TRUSTEE_IS_NAME,
		TRUSTEE_BAD_FORM,
		TRUSTEE_IS_OBJECTS_AND_SID,
		TRUSTEE_IS_OBJECTS_AND_NAME
	}

	enum _TRUSTEE_TYPE
	{
		TRUSTEE_IS_UNKNOWN,
		TRUSTEE_IS_USER,
		TRUSTEE_IS_GROUP,
		TRUSTEE_IS_DOMAIN,
		TRUSTEE_IS_ALIAS,
		TRUSTEE_IS_WELL_KNOWN_GROUP,
		TRUSTEE_IS_DELETED,
		TRUSTEE_IS_INVALID,
		TRUSTEE_IS_COMPUTER
	}

	enum _MULTIPLE_TRUSTEE_OPERATION
	{
		NO_MULTIPLE_TRUSTEE,
		TRUSTEE_IS_IMPERSONATE
	}

	enum _ACCESS_MODE
	{
		NOT_USED_ACCESS,
		GRANT_ACCESS,
		SET_ACCESS,
		DENY_ACCESS,
		REVOKE_ACCESS,
		SET_AUDIT_SUCCESS,
		SET_AUDIT_FAILURE
	}

	unsafe struct _ACL
	{
		public byte AclRevision;
		public byte Sbz1;
		/// <summary>
		/// Counts the whole ACL, header plus every ACE, and ay uses it as the length of its byte
		/// copy.
		/// </summary>
		public UInt16 AclSize;
		public UInt16 AceCount;
		public UInt16 Sbz2;
	}

	struct _ACE_HEADER
	{
		public byte AceType;
		public byte AceFlags;
		public UInt16 AceSize;
	}

	/// <summary>
	/// The layout that every ACE type the library reads shares; the SID starts at SidStart and
	/// runs to AceSize.
	/// </summary>
	struct _ACCESS_ALLOWED_ACE
	{
		public _ACE_HEADER Header;
		public UInt32 Mask;
		public UInt32 SidStart;
	}

	struct _EXPLICIT_ACCESS_A
	{
		public UInt32 grfAccessPermissions;
		public Microsoft.Win32._ACCESS_MODE grfAccessMode;
		public UInt32 grfInheritance;
		public Microsoft.Win32._TRUSTEE_A Trustee;
	}

	struct _LUID_AND_ATTRIBUTES
	{
		public _LUID Luid;
		public UInt32 Attributes;
	}

	struct _LUID
	{
		public UInt32 LowPart;
		public Int32 HighPart;
	}

	struct _PRIVILEGE_SET
	{
		public UInt32 PrivilegeCount;
		public UInt32 Control;
		public _LUID_AND_ATTRIBUTES Privilege;
	}

	unsafe struct _SECURITY_DESCRIPTOR
	{
		public byte Revision;
		public byte Sbz1;
		public UInt16 Control;
		public _SID* Owner;
		public _SID* Group;
		public _ACL* Sacl;
		public _ACL* Dacl;
	}

	unsafe struct _SID
	{
		public byte Revision;
		public byte SubAuthorityCount;
		public _SID_IDENTIFIER_AUTHORITY IdentifierAuthority;
		/// <summary>
		/// Declared with one entry, but the native SID holds SubAuthorityCount entries past this
		/// point, so sizeof(_SID) is not the size of a real SID and GetLengthSid must be used
		/// instead.
		/// </summary>
		public fixed UInt32 SubAuthority[1];
	}

	struct _SID_IDENTIFIER_AUTHORITY
	{
		public byte Value0; public byte Value1; public byte Value2; public byte Value3; public byte Value4; public byte Value5;
	}

	unsafe struct _SID_AND_ATTRIBUTES
	{
		public void* Sid;
		public UInt32 Attributes;
	}

	struct _TOKEN_PRIVILEGES
	{
		public UInt32 PrivilegeCount;
		/// <summary>
		/// Only the first of PrivilegeCount entries. AdjustPrivileges passes LocalSize of the block
		/// as the length, so the block's real size counts, not sizeof.
		/// </summary>
		public _LUID_AND_ATTRIBUTES Privileges;
	}

	struct _TOKEN_USER
	{
		public _SID_AND_ATTRIBUTES User;
	}

	unsafe struct _TRUSTEE_A
	{
		public _TRUSTEE_A* pMultipleTrustee;
		public Microsoft.Win32._MULTIPLE_TRUSTEE_OPERATION MultipleTrusteeOperation;
		public Microsoft.Win32._TRUSTEE_FORM TrusteeForm;
		public Microsoft.Win32._TRUSTEE_TYPE TrusteeType;
		/// <summary>
		/// Holds a name or, when TrusteeForm is TRUSTEE_IS_SID as BuildTrusteeWithSidA sets it, a
		/// SID pointer cast to this type.
		/// </summary>
		public sbyte *ptstrName;
	}
}
