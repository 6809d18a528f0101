/*
 * Names a securable object either by a handle or by a name kept in a native MString holder,
 * together with its type, and reads and writes its DACL, SACL and group. When objHandle is zero
 * every Get/Set call goes by name, otherwise by handle; the ObjectName and ObjectHandle setters
 * each leave only one of the two in use. GetList reads a fresh list on each Permissions or
 * Auditing access and hooks its OnAclChange to this object, so a change made through the list is
 * written straight back through SetInfo.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Microsoft.Win32.Security
{
	public class SecuredObject : ICloneable
	{
		
		/// <summary>
		/// Native holder for the name; null when the object is addressed by handle or when
		/// allocating the holder returned null.
		/// </summary>
		internal unsafe MString*			objName;
		internal IntPtr						objHandle;
		internal SecuredObjectType			objType;

		/// <summary>
		/// Hold the last list handed out; each Permissions or Auditing read replaces it.
		/// </summary>
		internal PermissionsList			perms;
		internal AuditingList				audit;

		
		internal unsafe void SetInfo(uint secInfo, _SID *pOwner, _SID *pGroup, _ACL *pDacl, _ACL *pSacl)
		{					
			uint	ret;
			int objectType = (int) objType;

			// A zero handle selects the by-name call; otherwise the handle is passed as a raw
			// pointer.
			if (objHandle == IntPtr.Zero)
				ret = Module.SetNamedSecurityInfoA(Module.GetAnsiString(objName), 
													objectType, 
													secInfo, 
													pOwner, 
													pGroup, 
													pDacl, 
													pSacl);		
			else									
				ret = Module.SetSecurityInfo(objHandle.ToPointer(), 
											  objectType, 
											  secInfo,
											  pOwner, 
											  pGroup, 
											  pDacl, 
											  pSacl);		

			// Both calls return a Win32 error code, zero meaning success.
			if (ret != 0)
				throw new Win32Exception((int) ret);
		}

		public SecuredObject(IntPtr hObject, SecuredObjectType ObjectType)
		{
			objHandle = hObject;
			objType = ObjectType;						
		}
		
		/// <summary>
		/// Allocates a native MString holder for the name; if filling it throws, the holder is
		/// freed before the exception is rethrown.
		/// </summary>
		public unsafe SecuredObject(String ObjectName, SecuredObjectType ObjectType)
		{							
			MString* tmpPointer = (MString*) Module.@new((uint) sizeof(MString));
			try {
				if (tmpPointer != null)
					objName = Module.ai(tmpPointer, ObjectName);
				else
					objName = null;
			} catch {
				Module.delete(tmpPointer);
				throw;
			}
			objType = ObjectType;
		}
		
		/// <summary>
		/// objType keeps its default, UnknownObjectType, until ObjectType is set.
		/// </summary>
		public unsafe SecuredObject()
		{			
			objName = null;
			objHandle = IntPtr.Zero;
		}

		/// <summary>
		/// Releases the native name holder, as the ObjectName and ObjectHandle setters do.
		/// </summary>
		unsafe ~SecuredObject()
		{
			if (objName != null)
			{
				Module.DeleteMString(objName, 1u);
			}
		}

		/// <include file='doc\ISecuredObject.uex' path='docs/doc[@for="ISecuredObject.Clone"]/*' />
		/// <devdoc>
		///    <para>Implements ICloneable.Clone</para>
		/// </devdoc>
		public virtual unsafe Object Clone()
		{
			// A handle-based clone reuses the same handle value; a name-based one builds a new
			// name holder from the ObjectName string.
			if (objHandle == IntPtr.Zero) 
			{
				return new SecuredObject(
					ObjectName, 
					objType);
			} 
			else 
			{
				return new SecuredObject(
					objHandle, 
					objType);
			}
		}

		public unsafe String ObjectName 
		{
			get 
			{
				GCHandle gch;

				if (objName == null) 
					return String.Empty;
				// The holder's handle field is read back as a GCHandle whose target is the name
				// string.
				gch = GCHandle.FromIntPtr(new IntPtr(objName->handle));
				return (String)gch.Target;
			}

			set 
			{

				// Setting a name drops any handle so later calls go by name.
				if (objHandle != IntPtr.Zero)
					objHandle = IntPtr.Zero;
				
				if (objName != null) 
				{
					Module.aj(objName);
					Module.delete(objName);
				}
				MString* tmpPointer = (MString*) Module.@new((uint) sizeof(MString));
				try {
					if (tmpPointer != null)
						objName = Module.ai(tmpPointer, value);
					else
						objName = null;
				} catch {
					Module.delete(tmpPointer);
					throw;
				}
			}
		}
		
		public unsafe IntPtr ObjectHandle 
		{
			get 
			{
				return objHandle;
			}

			set 
			{
				if (objName != null) 
				{
					Module.aj(objName);
					Module.delete(objName);
				}
				
				// Clearing objName and storing the handle makes every later call go through the
				// handle.
				objName = null;
				objHandle = value;
			}
		}
		
		public SecuredObjectType ObjectType 
		{
			get 
			{
				return objType;
			}

			set 
			{
				objType = value;
			}
		}

		/// <summary>
		/// Reads the object's DACL or SACL afresh, as secInfo asks, through the handle when there is
		/// one, otherwise by name, into a list whose changes are written back by OnAclChange. A
		/// nonzero Win32 result is thrown as a Win32Exception.
		/// </summary>
		internal unsafe AccessList GetList(uint secInfo)
		{
			uint	ret;
			_ACL*	pDacl = null;
			_ACL*	pSacl = null;
			int objectType = (int) objType;
			SecurityDescriptorPtr sd;
			AccessList list;

			Module.CreateSecurityDescriptorPtr(&sd, 0);
			if (objHandle == IntPtr.Zero)
				ret = Module.GetNamedSecurityInfoA(Module.GetAnsiString(objName), 
													objectType, 
													secInfo, 
													null, 
													null, 
													&pDacl, 
													&pSacl, 
													(void**) Module.GetSecurityDescriptorAddress(&sd));
			else
				ret = Module.GetSecurityInfo(objHandle.ToPointer(), 
											  objectType, 
											  secInfo, 
											  null, 
											  null, 
											  &pDacl, 
											  &pSacl, 
											  (void**) Module.GetSecurityDescriptorAddress(&sd));

			try 
			{
				// The list is built inside try, before FreeSecurityDescriptorPtr runs, because
				// pDacl and pSacl point into the descriptor returned with them.
				if (ret != 0)
					throw new Win32Exception((int) ret);
				// Example: Permissions passes DaclSecurityInformation (0x4), so this test succeeds
				// and pDacl becomes a PermissionsList; Auditing passes 0x8 and gets an
				// AuditingList over pSacl.
				if ((secInfo & (uint) SecurityInformation.DaclSecurityInformation) != 0)
					list = new PermissionsList(pDacl);
				else
					list = new AuditingList(pSacl);
			} 
			finally 
			{
				Module.FreeSecurityDescriptorPtr(&sd);
			}
			// From here on each Commit on the list writes its ACL back through OnAclChange.
			list.OnAclChange = new AclChangeHandler(OnAclChange);
			return list;
		}

		/// <summary>
		/// Writes a changed list back to the object: a DACL as DaclSecurityInformation, a SACL as
		/// SaclSecurityInformation.
		/// </summary>
		internal unsafe void OnAclChange(AccessList acl)
		{
			if (acl.isDacl)
				SetInfo((uint) SecurityInformation.DaclSecurityInformation, null, null, acl.m_pAcl, null);
			else
				SetInfo((uint) SecurityInformation.SaclSecurityInformation, null, null, null, acl.m_pAcl);
		}

		public PermissionsList Permissions 
		{
			get 
			{
				// Each read fetches a new list, so two reads give two separate lists.
				perms = (PermissionsList) GetList((uint) SecurityInformation.DaclSecurityInformation);
				return perms;
			}
		}

		public AuditingList Auditing 
		{
			get 
			{
				audit = (AuditingList) GetList((uint) SecurityInformation.SaclSecurityInformation);
				return audit;
			}
		}

		public unsafe WindowsUser Group 
		{
			set 
			{
				// Only the group is written; value must not be null, since its m_pSid is read
				// directly.
				SetInfo((uint) SecurityInformation.GroupSecurityInformation, 
						null,
						value.m_pSid,
						null, 
						null);
			}
		}
	}
			
	[Flags] 
	public enum AccessRights 
	{

		/// <summary>
		/// Single bits and combined masks share this enum; KeyExecute and KeyRead have the same
		/// value and so compare equal.
		/// </summary>
		SpecificRightsAll=			0x0000ffff,
		StandardRightsAll =			0x001f0000,

		// Standard WinNT generic rights		
		Synchronize =           	0x00100000,
		WriteOwner =            	0x00080000,
		WriteDac =              	0x00040000,
		ReadControl =           	0x00020000,
		Delete =					0x00010000,
				
		// Specific Object Rights (WinNT)
		// Registry
		KeyExecute = 0x00020019,
		KeyWrite = 0x00020006,
		KeyRead = 0x00020019,
		KeyAllAccess = 0x000f003f,

		// File object rights
		FileReadExecuteUnsync = 0x000200a9,
		FileWriteUnsync = 0x00000116,
		FileReadUnsync = 0x00020089,
		FileModify = 0x001301BF,
		FileReadExecute = 0x001200a9,
		FileExecute = 0x001200a0,
		FileWrite = 0x00120116,
		FileRead = 0x00120089,
		FileFullControl = 0x001F01FF,
			
		// Generic WinWT 
		GenericAll =			0x10000000,
		GenericExecute =		0x20000000,
		GenericWrite =          0x40000000,
		/// <summary>
		/// 0x80000000 does not fit in int, so the cast is unchecked and GenericRead is negative.
		/// </summary>
		GenericRead =           unchecked((int)0x80000000),
	}

	[Flags]
	public enum SecurityInformation 
	{
		/// <summary>
		/// Passed as secInfo to GetList and SetInfo; the callers here give one flag at a time.
		/// </summary>
		OwnerSecurityInformation =	0x00000001,
		GroupSecurityInformation =	0x00000002,
		DaclSecurityInformation =	0x00000004,
		SaclSecurityInformation =	0x00000008,
	}

	public enum SecuredObjectType 
	{
		/// <summary>
		/// Cast to int and passed as the object type to the Win32 get and set security info calls.
		/// </summary>
		UnknownObjectType =		0,
		FileObject =			1,
		Service =				2,
		Printer =				3,
		RegistryKey =			4,
		LMShare =				5,
		KernelObject =			6,
		WindowObject =			7,
		DSObject =				8,
		DSObjectAll =			9,
		ProviderDefinedObject =	10,
		WMIGuidObject =			11,
		RegistryWOW64_32Key =	12,
	}
		
}
