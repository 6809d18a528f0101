/*
 * Binds the kernel32 and advapi32 calls used for tokens, SIDs, ACLs and security descriptors, and
 * adds the helpers that own the native memory those calls produce or need. Each pointer holder is
 * filled by a Create or Alloc helper using zeroed LocalAlloc, released by the matching Free or
 * Release helper with LocalFree, and handed off by Detach, which clears the holder. ay and aw use
 * these holders to make standalone LocalAlloc copies of an ACL or SID. MString pairs an HGlobal
 * ANSI copy with a GCHandle to the managed string. It is filled by ai, emptied by aj and, when its
 * flag bit is set, freed by DeleteMString. The token helpers read a CAccessToken to apply its
 * privileges or to close it and end thread impersonation.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Microsoft.Win32.Security;

internal partial class Module
{
	/// <summary>
	/// LocalAlloc flag that zeroes the block, so a new SID, ACL or token-user block reads as all
	/// zero fields until a native call fills it.
	/// </summary>
	private const uint LMEM_ZEROINIT = 0x40;

	/// <summary>
	/// LocalReAlloc gets this flag so that a fixed block that can't grow in place may move.
	/// </summary>
	private const uint LMEM_MOVEABLE = 0x2;

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* LocalAlloc(uint flags, uint bytes);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetTokenInformation(void* token, int infoClass, void* info, uint length, uint* returnLength);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* GetCurrentThread();

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int OpenThreadToken(void* thread, uint desiredAccess, int openAsSelf, void** token);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern int ImpersonateSelf(int level);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern int RevertToSelf();

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int CloseHandle(void* handle);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern uint GetLastError();

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint LocalSize(void* mem);

	/// <summary>
	/// This is the only import with SetLastError, which is what lets Marshal.GetLastWin32Error in
	/// AdjustPrivileges report this call's own error.
	/// </summary>
	[DllImport("advapi32.dll", SetLastError = true), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int AdjustTokenPrivileges(void* token, int disableAll, _TOKEN_PRIVILEGES* newState, uint bufferLength, _TOKEN_PRIVILEGES* previousState, uint* returnLength);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* LocalFree(void* mem);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int LookupPrivilegeValueA(sbyte* systemName, sbyte* name, _LUID* luid);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int PrivilegeCheck(void* token, _PRIVILEGE_SET* privileges, int* result);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int EqualSid(void* sid1, void* sid2);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetAclInformation(_ACL* acl, void* info, uint length, int infoClass);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetAce(_ACL* acl, uint index, void** ace);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetEffectiveRightsFromAclA(_ACL* acl, _TRUSTEE_A* trustee, uint* accessRights);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void BuildTrusteeWithSidA(_TRUSTEE_A* trustee, void* sid);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetAuditedPermissionsFromAclA(_ACL* acl, _TRUSTEE_A* trustee, uint* successfulAuditedRights, uint* failedAuditRights);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint SetSecurityInfo(void* handle, int objectType, uint securityInfo, void* owner, void* group, _ACL* dacl, _ACL* sacl);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint SetNamedSecurityInfoA(sbyte* objectName, int objectType, uint securityInfo, void* owner, void* group, _ACL* dacl, _ACL* sacl);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* LocalReAlloc(void* mem, uint bytes, uint flags);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DeleteAce(_ACL* acl, uint index);

	[DllImport("msvcr100.dll", EntryPoint = "??2@YAPAXI@Z", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* @new(uint size);

	[DllImport("msvcr100.dll", EntryPoint = "??3@YAXPAX@Z", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void delete(void* mem);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int CopySid(uint length, void* destination, void* source);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetLengthSid(void* sid);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int LookupAccountNameA(sbyte* systemName, sbyte* accountName, void* sid, uint* sidLength, sbyte* domainName, uint* domainLength, int* use);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern uint GetSidLengthRequired(byte subAuthorityCount);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint* GetSidSubAuthority(void* sid, uint index);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int InitializeSid(void* sid, _SID_IDENTIFIER_AUTHORITY* authority, byte subAuthorityCount);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int LookupAccountSidA(sbyte* systemName, void* sid, sbyte* name, uint* nameLength, sbyte* domainName, uint* domainLength, int* use);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ConvertSidToStringSidA(void* sid, sbyte** stringSid);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* GetCurrentProcess();

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int OpenProcessToken(void* process, uint desiredAccess, void** token);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int InitializeAcl(_ACL* acl, uint length, uint revision);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint SetEntriesInAclA(uint count, _EXPLICIT_ACCESS_A* entries, _ACL* oldAcl, _ACL** newAcl);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetSecurityInfo(void* handle, int objectType, uint securityInfo, void** owner, void** group, _ACL** dacl, _ACL** sacl, void** securityDescriptor);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetNamedSecurityInfoA(sbyte* objectName, int objectType, uint securityInfo, void** owner, void** group, _ACL** dacl, _ACL** sacl, void** securityDescriptor);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ConvertSecurityDescriptorToStringSecurityDescriptorA(void* securityDescriptor, uint revision, uint securityInfo, sbyte** stringSecurityDescriptor, uint* length);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ConvertStringSidToSidA(sbyte* stringSid, void** sid);

	[DllImport("advapi32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern unsafe int LogonUserA(sbyte* userName, sbyte* domain, sbyte* password, uint logonType, uint logonProvider, void** token);

	public static unsafe void FreeString(MString* str)
	{
		// The slot is freed but left pointing at the freed block. aj nulls it afterwards, and
		// AssignString overwrites it.
		IntPtr ansi = ((IntPtr*)str)[0];
		if (ansi != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(ansi);
		}
	}

	public static unsafe sbyte* GetAnsiString(MString* str)
	{
		// Null when ai was given a null string or after aj. GetConstAnsiString reads the same slot
		// the same way.
		return *(sbyte**)str;
	}

	public static unsafe sbyte* GetConstAnsiString(MString* str)
	{
		return *(sbyte**)str;
	}

	public static unsafe string GetManagedString(MString* str)
	{
		// Slot 1 must hold the live handle that ai made. After aj it is null, and
		// GCHandle.FromIntPtr throws on a zero handle.
		GCHandle handle = GCHandle.FromIntPtr(((IntPtr*)str)[1]);
		return (string)handle.Target;
	}

	/// <summary>
	/// Slot 0 must be null or a StringToHGlobalAnsi block, since it is freed first. A null value
	/// leaves slot 0 zero. Slot 1 is left alone, so GetManagedString keeps returning the string
	/// given to ai.
	/// </summary>
	public static unsafe MString* AssignString(MString* str, string value)
	{
		IntPtr* slots = (IntPtr*)str;
		if (slots[0] != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(slots[0]);
		}
		slots[0] = Marshal.StringToHGlobalAnsi(value);
		return str;
	}

	public static unsafe void ReleaseAccessToken(CAccessToken* token)
	{
		// Closes the handle in slot 0, then RevertToSelf ends any impersonation on the calling
		// thread. The privileges block in slot 1 is not touched here.
		CloseHandle(*(void**)token);
		RevertToSelf();
	}

	public static unsafe int AdjustPrivileges(CAccessToken* token)
	{
		void** slots = (void**)token;
		// Slot 1 must be a LocalAlloc block, because LocalSize of it becomes the buffer length. No
		// previous state is requested, so both output pointers are null.
		_TOKEN_PRIVILEGES* privileges = (_TOKEN_PRIVILEGES*)slots[1];
		AdjustTokenPrivileges(slots[0], 0, privileges, LocalSize(privileges), null, null);
		// AdjustTokenPrivileges can succeed while assigning only some privileges, and in that case
		// it sets ERROR_NOT_ALL_ASSIGNED. For that reason, the last error decides the result
		// rather than the return value. The marshaler saves it right after the call, before the
		// runtime's own calls can change it.
		return Marshal.GetLastWin32Error() == 0 ? 1 : 0;
	}

	public static unsafe void* DeleteMString(MString* str, uint flags)
	{
		// Bit 0 of flags decides whether the holder's own memory goes too. For example, flags 1
		// runs aj and then delete, while flags 0 empties the slots only. The same address is
		// returned either way.
		aj(str);
		if ((flags & 1u) != 0u)
		{
			delete(str);
		}
		return str;
	}

	/// <summary>
	/// Fills a holder fresh from new, whose memory is not zeroed: slot 0 gets the ANSI copy of
	/// value and slot 1 a GCHandle to it. Release it with aj.
	/// </summary>
	public static unsafe MString* ai(MString* str, string value)
	{
		// Both slots are zeroed before AssignString, because it frees any non-null slot 0 and
		// memory from new may hold leftover bytes.
		str->ansi = null;
		str->handle = null;
		AssignString(str, value);
		// A normal, unpinned handle that keeps the managed string reachable until aj frees it.
		str->handle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
		return str;
	}

	/// <summary>
	/// Frees what both slots of the holder hold, but not the holder itself.
	/// </summary>
	public static unsafe void aj(MString* str)
	{
		FreeString(str);
		str->ansi = null;
		// The null check means a second aj, which finds both slots null, frees nothing.
		if (str->handle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(str->handle)).Free();
		}
		str->handle = null;
	}

	/// <summary>
	/// A LocalAlloc copy of the ACL, which the caller must LocalFree; null for null.
	/// </summary>
	public static unsafe _ACL* ay(_ACL* acl)
	{
		AclPtr copy;
		// Sized by the header's AclSize. For example, an ACL with AclSize 28 gets a 28-byte block.
		// A null ACL gives size 0, so nothing is allocated and null is returned.
		CreateAclPtr(&copy, acl == null ? 0 : acl->AclSize);
		// If LocalAlloc failed the holder is null, so the copy is skipped and DetachAcl returns
		// null.
		if (GetAcl(&copy) != null)
		{
			Buffer.MemoryCopy(acl, GetAcl(&copy), acl->AclSize, acl->AclSize);
		}
		return DetachAcl(&copy);
	}

	/// <summary>
	/// A LocalAlloc copy of the SID, which the caller must LocalFree; null when none could be made.
	/// </summary>
	public static unsafe _SID* aw(_SID* sid)
	{
		SidPtr copy;
		// GetLengthSid includes the sub-authorities. For example, 2 sub-authorities give 8 + 4 × 2
		// = 16 bytes. A null SID gives 0, so no block is made.
		uint length = sid == null ? 0 : GetLengthSid(sid);
		CreateSidPtr(&copy, (int)length);
		// CopySid returns 0 on failure. The block is then freed, so DetachSid returns null rather
		// than a zeroed, unfilled SID.
		if (GetSid(&copy) != null && CopySid(length, GetSidVoid(&copy), sid) == 0)
		{
			FreeSidPtr(&copy);
		}
		return DetachSid(&copy);
	}

	public static unsafe StringRoot* CreateStringRoot(StringRoot* root, string value)
	{
		// A normal handle that keeps the string reachable while only the IntPtr is stored in
		// native memory.
		GCHandle handle = GCHandle.Alloc(value);
		root->handle = GCHandle.ToIntPtr(handle);
		return root;
	}

	public static unsafe void FreeStringRoot(StringRoot* root)
	{
		GCHandle handle = GCHandle.FromIntPtr(root->handle);
		handle.Free();
		// Once the handle is zeroed, calling GetStringRootTarget or FreeStringRoot again throws in
		// GCHandle.FromIntPtr.
		root->handle = IntPtr.Zero;
	}

	public static unsafe string GetStringRootTarget(StringRoot* root)
	{
		GCHandle handle = GCHandle.FromIntPtr(root->handle);
		return (string)handle.Target;
	}

	public static unsafe SidPtr* CreateSidPtr(SidPtr* ptr, int size)
	{
		ptr->pointer = null;
		// Size 0 leaves the holder null without calling LocalAlloc. Otherwise the holder gets a
		// zeroed block, or null if LocalAlloc fails.
		if (size != 0)
		{
			ptr->pointer = (_SID*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		}
		return ptr;
	}

	public static unsafe SidPtr* CreateSidPtr(SidPtr* ptr, _SID* sid)
	{
		// Adopts an existing block without copying it. FreeSidPtr will LocalFree it, so the block
		// must come from LocalAlloc or be null.
		ptr->pointer = sid;
		return ptr;
	}

	public static unsafe void FreeSidPtr(SidPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe _SID* ReAllocSid(SidPtr* ptr, int size)
	{
		// If LocalReAlloc fails it returns null, and the holder keeps the old block.
		_SID* sid = (_SID*)LocalReAlloc(ptr->pointer, (uint)size, LMEM_MOVEABLE | LMEM_ZEROINIT);
		if (sid != null)
		{
			ptr->pointer = sid;
		}
		return sid;
	}

	public static unsafe _SID* DetachSid(SidPtr* ptr)
	{
		// Hands ownership to the caller. The holder is left null, so freeing it afterwards no
		// longer touches the returned block.
		_SID* sid = ptr->pointer;
		ptr->pointer = null;
		return sid;
	}

	public static unsafe _SID* GetSid(SidPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe void* GetSidVoid(SidPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe _SID** GetSidAddress(SidPtr* ptr)
	{
		// Lets a native out-parameter write its pointer straight into the holder, which then owns
		// it.
		return &ptr->pointer;
	}

	public static unsafe StringPtr* CreateStringPtr(StringPtr* ptr, int size)
	{
		ptr->pointer = null;
		if (size != 0)
		{
			ptr->pointer = (sbyte*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		}
		return ptr;
	}

	public static unsafe void FreeStringPtr(StringPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe sbyte* ReAllocString(StringPtr* ptr, int size)
	{
		// As in ReAllocSid, a null result keeps the old block. LMEM_MOVEABLE lets the block move,
		// and LMEM_ZEROINIT zeroes the bytes added when it grows.
		sbyte* text = (sbyte*)LocalReAlloc(ptr->pointer, (uint)size, LMEM_MOVEABLE | LMEM_ZEROINIT);
		if (text != null)
		{
			ptr->pointer = text;
		}
		return text;
	}

	public static unsafe sbyte* GetStringPtrValue(StringPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe sbyte** GetStringPtrAddress(StringPtr* ptr)
	{
		return &ptr->pointer;
	}

	public static unsafe AclPtr* CreateAclPtr(AclPtr* ptr, int size)
	{
		ptr->pointer = null;
		if (size != 0)
		{
			// Same sizing rule as CreateSidPtr: size 0 gives null, and a failed LocalAlloc gives
			// null.
			ptr->pointer = (_ACL*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		}
		return ptr;
	}

	public static unsafe void FreeAclPtr(AclPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe _ACL* DetachAcl(AclPtr* ptr)
	{
		_ACL* acl = ptr->pointer;
		ptr->pointer = null;
		return acl;
	}

	public static unsafe _ACL* GetAcl(AclPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe void* GetAclVoid(AclPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe _ACL** GetAclAddress(AclPtr* ptr)
	{
		return &ptr->pointer;
	}

	public static unsafe TokenUserPtr* CreateTokenUserPtr(TokenUserPtr* ptr, int size)
	{
		ptr->pointer = null;
		if (size != 0)
		{
			// Sized by the caller, usually from a length reported by GetTokenInformation, since
			// the SID follows the _TOKEN_USER in the same block.
			ptr->pointer = (_TOKEN_USER*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		}
		return ptr;
	}

	public static unsafe void FreeTokenUserPtr(TokenUserPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe void* GetTokenUserVoid(TokenUserPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe _TOKEN_USER* GetTokenUser(TokenUserPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe SecurityDescriptorPtr* CreateSecurityDescriptorPtr(SecurityDescriptorPtr* ptr, int size)
	{
		ptr->pointer = null;
		if (size != 0)
		{
			ptr->pointer = (_SECURITY_DESCRIPTOR*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		}
		return ptr;
	}

	public static unsafe SecurityDescriptorPtr* CreateSecurityDescriptorPtr(SecurityDescriptorPtr* ptr, _SECURITY_DESCRIPTOR* descriptor)
	{
		// Suits descriptors returned by GetSecurityInfo or GetNamedSecurityInfoA, which are
		// released with LocalFree as FreeSecurityDescriptorPtr does.
		ptr->pointer = descriptor;
		return ptr;
	}

	public static unsafe void FreeSecurityDescriptorPtr(SecurityDescriptorPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe _SECURITY_DESCRIPTOR* DetachSecurityDescriptor(SecurityDescriptorPtr* ptr)
	{
		// The owner, group and ACL pointers read from the same GetSecurityInfo call point inside
		// this block, so they stay valid only while the caller keeps it.
		_SECURITY_DESCRIPTOR* descriptor = ptr->pointer;
		ptr->pointer = null;
		return descriptor;
	}

	public static unsafe void* GetSecurityDescriptorVoid(SecurityDescriptorPtr* ptr)
	{
		return ptr->pointer;
	}

	public static unsafe _SECURITY_DESCRIPTOR** GetSecurityDescriptorAddress(SecurityDescriptorPtr* ptr)
	{
		return &ptr->pointer;
	}

	public static unsafe _SID* AllocSid(SidPtr* ptr, int size)
	{
		// Unlike CreateSidPtr, this calls LocalAlloc for any size and overwrites the holder
		// without freeing what it held, so the holder must be empty first.
		_SID* sid = (_SID*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		ptr->pointer = sid;
		return sid;
	}

	public static unsafe void ReleaseSid(SidPtr* ptr)
	{
		// Does the same as FreeSidPtr, leaving the holder null.
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe sbyte* AllocString(StringPtr* ptr, int size)
	{
		// Same rule as AllocSid: the holder is overwritten, not freed.
		sbyte* text = (sbyte*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		ptr->pointer = text;
		return text;
	}

	public static unsafe void ReleaseString(StringPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe _ACL* AllocAcl(AclPtr* ptr, int size)
	{
		// Same rule as AllocSid. A later InitializeAcl needs the size passed here as its length.
		_ACL* acl = (_ACL*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		ptr->pointer = acl;
		return acl;
	}

	public static unsafe void ReleaseAcl(AclPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe _TOKEN_USER* AllocTokenUser(TokenUserPtr* ptr, int size)
	{
		// Same rule as AllocSid, for a token-user block.
		_TOKEN_USER* user = (_TOKEN_USER*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		ptr->pointer = user;
		return user;
	}

	public static unsafe void ReleaseTokenUser(TokenUserPtr* ptr)
	{
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}

	public static unsafe _SECURITY_DESCRIPTOR* AllocSecurityDescriptor(SecurityDescriptorPtr* ptr, int size)
	{
		// Same rule as AllocSid. The block is zeroed, so every pointer field starts out null.
		_SECURITY_DESCRIPTOR* descriptor = (_SECURITY_DESCRIPTOR*)LocalAlloc(LMEM_ZEROINIT, (uint)size);
		ptr->pointer = descriptor;
		return descriptor;
	}

	public static unsafe void ReleaseSecurityDescriptor(SecurityDescriptorPtr* ptr)
	{
		// Releases the block with LocalFree and leaves the holder null, so a later Alloc call
		// starts from an empty holder.
		LocalFree(ptr->pointer);
		ptr->pointer = null;
	}
}
