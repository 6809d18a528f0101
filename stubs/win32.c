/*
 * A stand-in for the Win32 functions that the Security library calls from advapi32.dll,
 * kernel32.dll and msvcr100.dll (mapped here by Security.dll.config), for machines without
 * Windows. It does the real work on this machine:
 * - memory: LocalAlloc blocks carry a size header; operator new/delete are malloc/free.
 * - SIDs and ACLs are kept in their Windows binary formats.
 * - accounts come from this machine's account database in the S-1-22 mapping: uid -> S-1-22-1-uid
 *   ("Unix User"), gid -> S-1-22-2-gid ("Unix Group"), beside a table of well-known SIDs.
 * - a token is a uid, as under Mono; LogonUserA does not check the password (a sign-in stand-in).
 * - a file's DACL and SACL are kept with it in extended attributes, its group is its Unix group.
 * A failing function sets a thread-local error that GetLastError returns.
 */
#include <errno.h>
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint8_t BYTE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NONE_MAPPED 1332
#define ERROR_INVALID_SID 1337
#define ERROR_INVALID_PRIMARY_GROUP 1308
#define LMEM_MOVEABLE 0x2
#define LMEM_ZEROINIT 0x40
#define MAX_SUB 15

typedef struct { BYTE Revision, SubAuthorityCount, Authority[6]; DWORD SubAuthority[MAX_SUB]; } SID;
typedef struct { BYTE AclRevision, Sbz1; uint16_t AclSize, AceCount, Sbz2; } ACL;
typedef struct { BYTE AceType, AceFlags; uint16_t AceSize; DWORD Mask; } ACE;
typedef struct { void *Sid; DWORD Attributes; } TOKEN_USER;
typedef struct TRUSTEE { struct TRUSTEE *pMultipleTrustee; int MultipleTrusteeOperation, TrusteeForm, TrusteeType; void *ptstrName; } TRUSTEE;
typedef struct { DWORD grfAccessPermissions; int grfAccessMode; DWORD grfInheritance; TRUSTEE Trustee; } EXPLICIT_ACCESS;
typedef struct { BYTE Revision, Sbz1; uint16_t Control; void *Owner, *Group; ACL *Sacl, *Dacl; } SECURITY_DESCRIPTOR;

static __thread DWORD last_error;

static BOOL fail(DWORD error)
{
	last_error = error;
	return 0;
}

/* ---- memory ---- */

#define HEADER 16

void *LocalAlloc(unsigned flags, DWORD bytes)
{
	char *block = malloc(HEADER + bytes);
	if (!block)
		return fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
	*(size_t *) block = bytes;
	if (flags & LMEM_ZEROINIT)
		memset(block + HEADER, 0, bytes);
	return block + HEADER;
}

void *LocalFree(void *mem)
{
	if (mem)
		free((char *) mem - HEADER);
	return NULL;
}

DWORD LocalSize(void *mem)
{
	return mem ? (DWORD) *(size_t *) ((char *) mem - HEADER) : 0;
}

void *LocalReAlloc(void *mem, DWORD bytes, unsigned flags)
{
	if (!mem)
		return fail(ERROR_INVALID_HANDLE), NULL;
	size_t old = LocalSize(mem);
	/* A fixed block grows only where it stands, and this stand-in moves it only with LMEM_MOVEABLE. */
	if (bytes > old && !(flags & LMEM_MOVEABLE))
		return fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
	char *block = realloc((char *) mem - HEADER, HEADER + bytes);
	if (!block)
		return fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
	*(size_t *) block = bytes;
	if ((flags & LMEM_ZEROINIT) && bytes > old)
		memset(block + HEADER + old, 0, bytes - old);
	return block + HEADER;
}

/* Tokens are uids and hold nothing to close. */
BOOL CloseHandle(void *handle)
{
	(void) handle;
	return 1;
}

DWORD GetLastError(void)
{
	return last_error;
}

/* msvcr100's operator new and delete, reached through <dllentry> in Security.dll.config. */
void *operator_new(size_t size)
{
	return malloc(size);
}

void operator_delete(void *mem)
{
	free(mem);
}

/* ---- SIDs ---- */

DWORD GetSidLengthRequired(BYTE count)
{
	return 8 + 4 * (DWORD) count;
}

static int valid_sid(const SID *sid)
{
	return sid && sid->Revision == 1 && sid->SubAuthorityCount <= MAX_SUB;
}

DWORD GetLengthSid(void *sid)
{
	return GetSidLengthRequired(((SID *) sid)->SubAuthorityCount);
}

BOOL InitializeSid(void *sid, const BYTE *authority, BYTE count)
{
	SID *s = sid;
	if (count > MAX_SUB)
		return fail(ERROR_INVALID_PARAMETER);
	s->Revision = 1;
	s->SubAuthorityCount = count;
	memcpy(s->Authority, authority, 6);
	return 1;
}

DWORD *GetSidSubAuthority(void *sid, DWORD index)
{
	return &((SID *) sid)->SubAuthority[index];
}

BOOL CopySid(DWORD length, void *destination, void *source)
{
	if (!valid_sid(source))
		return fail(ERROR_INVALID_SID);
	if (length < GetLengthSid(source))
		return fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(destination, source, GetLengthSid(source));
	return 1;
}

BOOL EqualSid(void *sid1, void *sid2)
{
	if (!valid_sid(sid1) || !valid_sid(sid2))
		return fail(ERROR_INVALID_SID);
	return GetLengthSid(sid1) == GetLengthSid(sid2) && !memcmp(sid1, sid2, GetLengthSid(sid1));
}

static uint64_t sid_authority(const SID *sid)
{
	uint64_t value = 0;
	for (int i = 0; i < 6; i++)
		value = value << 8 | sid->Authority[i];
	return value;
}

static void make_sid(SID *sid, uint64_t authority, int count, DWORD rid1, DWORD rid2)
{
	sid->Revision = 1;
	sid->SubAuthorityCount = count;
	for (int i = 5; i >= 0; i--, authority >>= 8)
		sid->Authority[i] = (BYTE) authority;
	sid->SubAuthority[0] = rid1;
	sid->SubAuthority[1] = rid2;
}

/* S-1-authority-rid...: the authority in decimal, or in hex with 0x; up to 15 decimal rids. */
BOOL ConvertStringSidToSidA(const char *text, void **result)
{
	SID sid;
	char *end;
	if (!text || strncasecmp(text, "S-1-", 4) || text[4] == '-' || text[4] == '+')
		return fail(ERROR_INVALID_SID);
	errno = 0;
	uint64_t authority = strtoull(text + 4, &end, 0);
	if (end == text + 4 || errno || authority >> 48)
		return fail(ERROR_INVALID_SID);
	make_sid(&sid, authority, 0, 0, 0);
	while (*end == '-')
	{
		const char *start = end + 1;
		if (sid.SubAuthorityCount == MAX_SUB || *start < '0' || *start > '9')
			return fail(ERROR_INVALID_SID);
		unsigned long rid = strtoul(start, &end, 10);
		if (errno || rid > 0xffffffffUL)
			return fail(ERROR_INVALID_SID);
		sid.SubAuthority[sid.SubAuthorityCount++] = (DWORD) rid;
	}
	if (*end)
		return fail(ERROR_INVALID_SID);
	if (!(*result = LocalAlloc(0, GetLengthSid(&sid))))
		return 0;
	memcpy(*result, &sid, GetLengthSid(&sid));
	return 1;
}

BOOL ConvertSidToStringSidA(void *sid, char **result)
{
	SID *s = sid;
	char text[16 * 12 + 24];
	if (!valid_sid(s))
		return fail(ERROR_INVALID_SID);
	uint64_t authority = sid_authority(s);
	int n = sprintf(text, authority >> 32 ? "S-1-0x%012llX" : "S-1-%llu", (unsigned long long) authority);
	for (int i = 0; i < s->SubAuthorityCount; i++)
		n += sprintf(text + n, "-%u", s->SubAuthority[i]);
	if (!(*result = LocalAlloc(0, n + 1)))
		return 0;
	memcpy(*result, text, n + 1);
	return 1;
}

/* ---- accounts ---- */

enum { SidTypeUser = 1, SidTypeGroup = 2, SidTypeAlias = 4, SidTypeWellKnownGroup = 5 };

static const struct
{
	BYTE authority;
	BYTE count;
	DWORD rid1, rid2;
	const char *name, *domain;
} well_known[] = {
	{ 0, 1, 0, 0, "NULL SID", "" },
	{ 1, 1, 0, 0, "Everyone", "" },
	{ 2, 1, 0, 0, "LOCAL", "" },
	{ 3, 1, 0, 0, "CREATOR OWNER", "" },
	{ 3, 1, 1, 0, "CREATOR GROUP", "" },
	{ 3, 1, 2, 0, "CREATOR OWNER SERVER", "" },
	{ 3, 1, 3, 0, "CREATOR GROUP SERVER", "" },
	{ 5, 1, 1, 0, "DIALUP", "NT AUTHORITY" },
	{ 5, 1, 2, 0, "NETWORK", "NT AUTHORITY" },
	{ 5, 1, 3, 0, "BATCH", "NT AUTHORITY" },
	{ 5, 1, 4, 0, "INTERACTIVE", "NT AUTHORITY" },
	{ 5, 1, 6, 0, "SERVICE", "NT AUTHORITY" },
	{ 5, 1, 7, 0, "ANONYMOUS LOGON", "NT AUTHORITY" },
	{ 5, 1, 8, 0, "PROXY", "NT AUTHORITY" },
	{ 5, 1, 9, 0, "ENTERPRISE DOMAIN CONTROLLERS", "NT AUTHORITY" },
	{ 5, 1, 10, 0, "SELF", "NT AUTHORITY" },
	{ 5, 1, 11, 0, "Authenticated Users", "NT AUTHORITY" },
	{ 5, 1, 12, 0, "RESTRICTED", "NT AUTHORITY" },
	{ 5, 1, 13, 0, "TERMINAL SERVER USER", "NT AUTHORITY" },
	{ 5, 1, 18, 0, "SYSTEM", "NT AUTHORITY" },
	{ 5, 2, 32, 544, "Administrators", "BUILTIN" },
	{ 5, 2, 32, 545, "Users", "BUILTIN" },
	{ 5, 2, 32, 546, "Guests", "BUILTIN" },
	{ 5, 2, 32, 547, "Power Users", "BUILTIN" },
	{ 5, 2, 32, 548, "Account Operators", "BUILTIN" },
	{ 5, 2, 32, 549, "Server Operators", "BUILTIN" },
	{ 5, 2, 32, 550, "Print Operators", "BUILTIN" },
	{ 5, 2, 32, 551, "Backup Operators", "BUILTIN" },
	{ 5, 2, 32, 552, "Replicator", "BUILTIN" },
	{ 5, 2, 32, 553, "RAS and IAS Servers", "BUILTIN" },
	{ 5, 2, 32, 554, "Pre-Windows 2000 Compatible Access", "BUILTIN" },
};
#define WELL_KNOWN_COUNT (sizeof well_known / sizeof well_known[0])
#define UNIX_USER "Unix User"
#define UNIX_GROUP "Unix Group"

static void well_known_sid(SID *sid, size_t i)
{
	make_sid(sid, well_known[i].authority, well_known[i].count, well_known[i].rid1, well_known[i].rid2);
}

/* Copies text into a caller's buffer of *size bytes; on a short buffer *size becomes what it needs. */
static int fits(const char *text, DWORD *size)
{
	if (*size < strlen(text) + 1)
	{
		*size = strlen(text) + 1;
		return 0;
	}
	return 1;
}

static void put(char *buffer, const char *text, DWORD *size)
{
	strcpy(buffer, text);
	*size = strlen(text);
}

static BOOL answer(SID *sid, void *sidOut, DWORD *sidLength, const char *name, char *nameOut, DWORD *nameLength,
	const char *domain, char *domainOut, DWORD *domainLength, int use, int *useOut)
{
	int ok = fits(domain, domainLength);
	if (name)
		ok &= fits(name, nameLength);
	if (sidLength)
	{
		if (*sidLength < GetLengthSid(sid))
			ok = 0;
		*sidLength = GetLengthSid(sid);
	}
	if (!ok)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	if (sidOut)
		memcpy(sidOut, sid, GetLengthSid(sid));
	if (name)
		put(nameOut, name, nameLength);
	put(domainOut, domain, domainLength);
	*useOut = use;
	return 1;
}

/* An account is "name" or "DOMAIN\name": the well-known names first, then users, then groups. */
BOOL LookupAccountNameA(const char *system, const char *account, void *sid, DWORD *sidLength,
	char *domain, DWORD *domainLength, int *use)
{
	SID found;
	const char *name = account ? strrchr(account, '\\') : NULL;
	char prefix[256] = "";
	(void) system;
	if (!account)
		return fail(ERROR_INVALID_PARAMETER);
	if (name)
		snprintf(prefix, sizeof prefix, "%.*s", (int) (name++ - account), account);
	else
		name = account;
	for (size_t i = 0; i < WELL_KNOWN_COUNT; i++)
		if (!strcasecmp(name, well_known[i].name) && (account == name || !strcasecmp(prefix, well_known[i].domain)))
		{
			well_known_sid(&found, i);
			return answer(&found, sid, sidLength, NULL, NULL, NULL, well_known[i].domain, domain, domainLength,
				well_known[i].authority == 5 && well_known[i].count == 2 ? SidTypeAlias : SidTypeWellKnownGroup, use);
		}
	struct passwd *user = account == name || !strcasecmp(prefix, UNIX_USER) ? getpwnam(name) : NULL;
	if (user)
	{
		make_sid(&found, 22, 2, 1, user->pw_uid);
		return answer(&found, sid, sidLength, NULL, NULL, NULL, UNIX_USER, domain, domainLength, SidTypeUser, use);
	}
	struct group *group = account == name || !strcasecmp(prefix, UNIX_GROUP) ? getgrnam(name) : NULL;
	if (group)
	{
		make_sid(&found, 22, 2, 2, group->gr_gid);
		return answer(&found, sid, sidLength, NULL, NULL, NULL, UNIX_GROUP, domain, domainLength, SidTypeGroup, use);
	}
	return fail(ERROR_NONE_MAPPED);
}

BOOL LookupAccountSidA(const char *system, void *sid, char *name, DWORD *nameLength,
	char *domain, DWORD *domainLength, int *use)
{
	SID *s = sid;
	SID known;
	(void) system;
	if (!valid_sid(s))
		return fail(ERROR_INVALID_SID);
	for (size_t i = 0; i < WELL_KNOWN_COUNT; i++)
	{
		well_known_sid(&known, i);
		if (EqualSid(&known, s))
			return answer(s, NULL, NULL, well_known[i].name, name, nameLength, well_known[i].domain, domain, domainLength,
				well_known[i].authority == 5 && well_known[i].count == 2 ? SidTypeAlias : SidTypeWellKnownGroup, use);
	}
	if (sid_authority(s) == 22 && s->SubAuthorityCount == 2 && s->SubAuthority[0] == 1)
	{
		struct passwd *user = getpwuid(s->SubAuthority[1]);
		if (user)
			return answer(s, NULL, NULL, user->pw_name, name, nameLength, UNIX_USER, domain, domainLength, SidTypeUser, use);
	}
	if (sid_authority(s) == 22 && s->SubAuthorityCount == 2 && s->SubAuthority[0] == 2)
	{
		struct group *group = getgrgid(s->SubAuthority[1]);
		if (group)
			return answer(s, NULL, NULL, group->gr_name, name, nameLength, UNIX_GROUP, domain, domainLength, SidTypeGroup, use);
	}
	return fail(ERROR_NONE_MAPPED);
}

/* ---- tokens: a token is a uid ---- */

BOOL GetTokenInformation(void *token, int infoClass, void *info, DWORD length, DWORD *returnLength)
{
	SID sid;
	if (infoClass != 1)
		return fail(ERROR_INVALID_PARAMETER);
	make_sid(&sid, 22, 2, 1, (DWORD) (uintptr_t) token);
	*returnLength = sizeof(TOKEN_USER) + GetLengthSid(&sid);
	if (length < *returnLength)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	TOKEN_USER *user = info;
	user->Sid = user + 1;
	user->Attributes = 0;
	memcpy(user->Sid, &sid, GetLengthSid(&sid));
	return 1;
}

/* Only a user account logs on, its domain "Unix User" or none; the password is not checked. */
BOOL LogonUserA(const char *user, const char *domain, const char *password, DWORD logonType, DWORD provider, void **token)
{
	struct passwd *account = user && (!domain || !*domain || !strcasecmp(domain, UNIX_USER)) ? getpwnam(user) : NULL;
	(void) password, (void) logonType, (void) provider;
	if (!account)
		return fail(ERROR_LOGON_FAILURE);
	*token = (void *) (uintptr_t) account->pw_uid;
	return 1;
}

/* ---- ACLs: revision 2, each ACE a header, a mask and a SID ---- */

enum { ACCESS_ALLOWED = 0, ACCESS_DENIED = 1, SYSTEM_AUDIT = 2, INHERITED = 0x10, SUCCESSFUL = 0x40, FAILED = 0x80 };
enum { GRANT_ACCESS = 1, SET_ACCESS = 2, DENY_ACCESS = 3, SET_AUDIT_SUCCESS = 5, SET_AUDIT_FAILURE = 6 };

static ACE *next_ace(ACE *ace)
{
	return (ACE *) ((char *) ace + ace->AceSize);
}

BOOL GetAce(ACL *acl, DWORD index, void **ace)
{
	if (!acl || index >= acl->AceCount)
		return fail(ERROR_INVALID_PARAMETER);
	ACE *at = (ACE *) (acl + 1);
	while (index--)
		at = next_ace(at);
	*ace = at;
	return 1;
}

void BuildTrusteeWithSidA(TRUSTEE *trustee, void *sid)
{
	memset(trustee, 0, sizeof *trustee);
	trustee->ptstrName = sid;
}

/* The rank of an ACE in canonical order: explicit denied, other explicit, then inherited. */
static int rank(const ACE *ace)
{
	return ace->AceFlags & INHERITED ? 2 : ace->AceType == ACCESS_DENIED ? 0 : 1;
}

DWORD SetEntriesInAclA(DWORD count, EXPLICIT_ACCESS *entries, ACL *old, ACL **result)
{
	size_t size = sizeof(ACL) + (old ? old->AclSize : 0);
	for (DWORD i = 0; i < count; i++)
	{
		if (entries[i].Trustee.TrusteeForm != 0 || !valid_sid(entries[i].Trustee.ptstrName))
			return ERROR_INVALID_PARAMETER;
		size += sizeof(ACE) + GetLengthSid(entries[i].Trustee.ptstrName);
	}
	/* The entries are worked on in a scratch list, then copied out in canonical order. */
	ACL *work = calloc(1, size);
	if (!work)
		return ERROR_NOT_ENOUGH_MEMORY;
	char *end = (char *) (work + 1);
	if (old)
	{
		memcpy(end, old + 1, old->AclSize - sizeof(ACL));
		work->AceCount = old->AceCount;
		end += old->AclSize - sizeof(ACL);
	}
	for (DWORD i = 0; i < count; i++)
	{
		EXPLICIT_ACCESS *entry = &entries[i];
		SID *sid = entry->Trustee.ptstrName;
		int mode = entry->grfAccessMode;
		BYTE type = mode == DENY_ACCESS ? ACCESS_DENIED : mode >= SET_AUDIT_SUCCESS ? SYSTEM_AUDIT : ACCESS_ALLOWED;
		BYTE flags = (BYTE) entry->grfInheritance | (mode == SET_AUDIT_SUCCESS ? SUCCESSFUL : mode == SET_AUDIT_FAILURE ? FAILED : 0);
		ACE *ace = (ACE *) (work + 1), *merge = NULL;
		if (mode != GRANT_ACCESS && mode != SET_ACCESS && mode != DENY_ACCESS && mode != SET_AUDIT_SUCCESS && mode != SET_AUDIT_FAILURE)
		{
			free(work);
			return ERROR_INVALID_PARAMETER;
		}
		for (int n = work->AceCount; n > 0; n--)
		{
			int mine = !(ace->AceFlags & INHERITED) && EqualSid(ace + 1, sid);
			if (mine && mode == SET_ACCESS)
			{
				/* drop the trustee's explicit entry */
				size_t length = ace->AceSize;
				memmove(ace, (char *) ace + length, end - (char *) ace - length);
				end -= length;
				work->AceCount--;
				continue;
			}
			if (mine && ace->AceType == type && ace->AceFlags == flags)
				merge = ace;
			ace = next_ace(ace);
		}
		if (merge && mode != SET_ACCESS)
		{
			merge->Mask |= entry->grfAccessPermissions;
			continue;
		}
		ace = (ACE *) end;
		ace->AceType = type;
		ace->AceFlags = flags;
		ace->AceSize = sizeof(ACE) + GetLengthSid(sid);
		ace->Mask = entry->grfAccessPermissions;
		memcpy(ace + 1, sid, GetLengthSid(sid));
		end += ace->AceSize;
		work->AceCount++;
	}
	size = end - (char *) work;
	if (size > 0xffff || !(*result = LocalAlloc(0, size)))
	{
		free(work);
		return size > 0xffff ? ERROR_INVALID_PARAMETER : ERROR_NOT_ENOUGH_MEMORY;
	}
	ACL *acl = *result;
	*acl = (ACL) { 2, 0, (uint16_t) size, work->AceCount, 0 };
	char *out = (char *) (acl + 1);
	for (int r = 0; r < 3; r++)
	{
		ACE *ace = (ACE *) (work + 1);
		for (int n = work->AceCount; n > 0; n--, ace = next_ace(ace))
			if (rank(ace) == r)
			{
				memcpy(out, ace, ace->AceSize);
				out += ace->AceSize;
			}
	}
	free(work);
	return 0;
}

/* ---- file security: a handle is a file descriptor; ACLs live in extended attributes ---- */

enum { OWNER_INFO = 1, GROUP_INFO = 2, DACL_INFO = 4, SACL_INFO = 8 };
#define SE_FILE_OBJECT 1
#define SE_DACL_PRESENT 0x4
#define SE_SACL_PRESENT 0x10

static const char *const attribute[2] = { "user.win32.dacl", "user.win32.sacl" };

static DWORD from_errno(void)
{
	switch (errno)
	{
	case ENOENT:
	case ENOTDIR:
		return ERROR_FILE_NOT_FOUND;
	case EACCES:
	case EPERM:
		return ERROR_ACCESS_DENIED;
	case EBADF:
		return ERROR_INVALID_HANDLE;
	case ENOTSUP:
		return ERROR_NOT_SUPPORTED;
	case ENOMEM:
		return ERROR_NOT_ENOUGH_MEMORY;
	default:
		return ERROR_INVALID_PARAMETER;
	}
}

/* The object is a path, or a file descriptor where path is NULL. */
static ssize_t read_acl(const char *path, int fd, int which, char *buffer, size_t size)
{
	ssize_t length = path ? getxattr(path, attribute[which], buffer, size) : fgetxattr(fd, attribute[which], buffer, size);
	return length < 0 && errno == ENODATA ? 0 : length;
}

static DWORD get_info(const char *path, int fd, int objectType, DWORD info, void **owner, void **group,
	ACL **dacl, ACL **sacl, void **descriptor)
{
	struct stat st;
	ssize_t length[2] = { 0, 0 };
	SID sids[2];
	if (objectType != SE_FILE_OBJECT || (info & ~(OWNER_INFO | GROUP_INFO | DACL_INFO | SACL_INFO)))
		return ERROR_INVALID_PARAMETER;
	if (path ? stat(path, &st) : fstat(fd, &st))
		return from_errno();
	make_sid(&sids[0], 22, 2, 1, st.st_uid);
	make_sid(&sids[1], 22, 2, 2, st.st_gid);
	for (int which = 0; which < 2; which++)
		if ((info & (DACL_INFO << which)) && (length[which] = read_acl(path, fd, which, NULL, 0)) < 0)
			return from_errno();
	/* One block: the descriptor, then the owner, the group, the DACL and the SACL it points to. */
	SECURITY_DESCRIPTOR *sd = LocalAlloc(LMEM_ZEROINIT, sizeof *sd + sizeof sids + length[0] + length[1]);
	if (!sd)
		return ERROR_NOT_ENOUGH_MEMORY;
	char *at = (char *) (sd + 1);
	sd->Revision = 1;
	for (int which = 0; which < 2; which++)
	{
		if (info & (OWNER_INFO << which))
		{
			memcpy(at, &sids[which], GetLengthSid(&sids[which]));
			*(which ? &sd->Group : &sd->Owner) = at;
			at += GetLengthSid(&sids[which]);
		}
		if (info & (DACL_INFO << which))
		{
			sd->Control |= which ? SE_SACL_PRESENT : SE_DACL_PRESENT;
			if (length[which] && read_acl(path, fd, which, at, length[which]) != length[which])
			{
				LocalFree(sd);
				return errno == ERANGE ? ERROR_ACCESS_DENIED : from_errno();
			}
			*(which ? &sd->Sacl : &sd->Dacl) = length[which] ? (ACL *) at : NULL;
			at += length[which];
		}
	}
	if (owner)
		*owner = sd->Owner;
	if (group)
		*group = sd->Group;
	if (dacl)
		*dacl = sd->Dacl;
	if (sacl)
		*sacl = sd->Sacl;
	if (descriptor)
		*descriptor = sd;
	else
		LocalFree(sd);
	return 0;
}

static DWORD set_info(const char *path, int fd, int objectType, DWORD info, void *owner, SID *group, ACL *dacl, ACL *sacl)
{
	struct stat st;
	(void) owner;
	if (objectType != SE_FILE_OBJECT || (info & ~(GROUP_INFO | DACL_INFO | SACL_INFO)))
		return ERROR_INVALID_PARAMETER;
	if (path ? stat(path, &st) : fstat(fd, &st))
		return from_errno();
	if (info & GROUP_INFO)
	{
		if (!valid_sid(group) || sid_authority(group) != 22 || group->SubAuthorityCount != 2 || group->SubAuthority[0] != 2)
			return ERROR_INVALID_PRIMARY_GROUP;
		if (path ? chown(path, -1, group->SubAuthority[1]) : fchown(fd, -1, group->SubAuthority[1]))
			return from_errno();
	}
	for (int which = 0; which < 2; which++)
	{
		ACL *acl = which ? sacl : dacl;
		int failed = 0;
		if (!(info & (DACL_INFO << which)))
			continue;
		if (acl)
			failed = path ? setxattr(path, attribute[which], acl, acl->AclSize, 0)
				: fsetxattr(fd, attribute[which], acl, acl->AclSize, 0);
		else
			failed = (path ? removexattr(path, attribute[which]) : fremovexattr(fd, attribute[which])) && errno != ENODATA;
		if (failed)
			return from_errno();
	}
	return 0;
}

DWORD GetNamedSecurityInfoA(const char *name, int objectType, DWORD info, void **owner, void **group,
	ACL **dacl, ACL **sacl, void **descriptor)
{
	return name ? get_info(name, -1, objectType, info, owner, group, dacl, sacl, descriptor) : ERROR_INVALID_PARAMETER;
}

DWORD GetSecurityInfo(void *handle, int objectType, DWORD info, void **owner, void **group,
	ACL **dacl, ACL **sacl, void **descriptor)
{
	return get_info(NULL, (int) (intptr_t) handle, objectType, info, owner, group, dacl, sacl, descriptor);
}

DWORD SetNamedSecurityInfoA(const char *name, int objectType, DWORD info, void *owner, void *group, ACL *dacl, ACL *sacl)
{
	return name ? set_info(name, -1, objectType, info, owner, group, dacl, sacl) : ERROR_INVALID_PARAMETER;
}

DWORD SetSecurityInfo(void *handle, int objectType, DWORD info, void *owner, void *group, ACL *dacl, ACL *sacl)
{
	return set_info(NULL, (int) (intptr_t) handle, objectType, info, owner, group, dacl, sacl);
}
