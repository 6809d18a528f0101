/*
 * Wraps one SID and the account facts that go with it. The SID comes from a token's user, from an
 * account name looked up on a system, from a SID string, from an identifier authority with
 * sub-authorities, or from another SID; account name and domain are filled in later by GetSidInfo
 * on first use. Impersonate logs the account on with a password and keeps the context for
 * UnImpersonate. Equality compares SIDs with EqualSid and hashing uses the string form, so equal
 * SIDs hash alike. WellKnownIdentities builds a fixed set of SIDs once, when that nested type is
 * first used.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Microsoft.Win32.Security
{
	public partial class WindowsUser : ICloneable
	{
		// Class representing and descibing a user in one or more system domains

		internal unsafe _SID	   	*m_pSid;
		internal String		m_strDomain;		// Populated on demand
		internal String		m_strAccountName;
		internal String		m_strSystem;
		/// <summary>
		/// The SID_NAME_USE from the last lookup; the SID constructor and Clear set it to 7.
		/// </summary>
		internal int			m_snu;
		/// <summary>
		/// Context of the current impersonation, null when there is none; UnImpersonate undoes and
		/// clears it.
		/// </summary>
		internal WindowsImpersonationContext m_wic;
	
		public unsafe WindowsUser(IntPtr token) 
		{
			m_pSid = null;
			Load(token.ToPointer());				
		}
	
		public unsafe WindowsUser(String accountName, String system)
		{
			m_pSid = null;
			Load(accountName, system);
		}
		
		public unsafe WindowsUser(String accountName)
		{
			m_pSid = null;
			// A null accountName throws NullReferenceException here. Example: "S-1-2-3" is tried
			// as a SID string first; if conversion raises Win32Exception the same text is looked
			// up as an account name, while other exceptions propagate.
			if (accountName.StartsWith("S-1-")) 
			{
				try 
				{
					Load(accountName);
					return;
				} 
				catch (Win32Exception) 
				{}
			}
			Load(accountName, null);
		}
		
		internal unsafe WindowsUser(_SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int subAuthority1, int subAuthority2)
		{
			m_pSid = null;
			Load(sidIdentifierAuthority, new int[] { subAuthority1, subAuthority2 });
		}
		
		internal unsafe WindowsUser(_SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int subAuthority1)
		{
			m_pSid = null;
			Load(sidIdentifierAuthority, new int[] { subAuthority1 });
		}
		
		internal unsafe WindowsUser(_SID *pSid) 
		{			
			m_pSid = null;
			m_snu = 7;
			Copy(pSid);											
		}
		
		
		/// <summary>
		/// Takes the user that the token belongs to.
		/// </summary>
		internal unsafe void Load(void* token)
		{
			uint size = 0;
			TokenUserPtr tokenUser;

			// Sizing call: with no buffer it only reports the needed size, and its result is
			// ignored.
			Module.GetTokenInformation(token, 1, null, 0, &size);
			Module.CreateTokenUserPtr(&tokenUser, (int) size);
			try
			{
				if (Module.GetTokenInformation(token, 1, Module.GetTokenUserVoid(&tokenUser), size, &size) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				// The user's SID lies inside the token buffer, so it is taken through Copy before
				// finally frees that buffer.
				Copy((_SID*) Module.GetTokenUser(&tokenUser)->User.Sid);
			}
			finally
			{
				Module.FreeTokenUserPtr(&tokenUser);
			}
		}

		/// <summary>
		/// Looks the account up on the system (null for this one), keeping its SID, domain and
		/// SID_NAME_USE.
		/// </summary>
		internal unsafe void Load(String account, String system)
		{
			uint sidSize = 0, domainSize = 0;
			int use;
			MString name, server;
			SidPtr sid;
			StringPtr domain;

			Module.ai(&name, account);
			Module.ai(&server, system);
			Module.CreateSidPtr(&sid, 0);
			Module.CreateStringPtr(&domain, 0);
			try
			{
				// Sizing call: with null buffers it only writes the SID and domain sizes needed by
				// the second call; its result is ignored.
				Module.LookupAccountNameA(Module.GetAnsiString(&server), Module.GetAnsiString(&name), null, &sidSize, null, &domainSize, &use);
				Module.CreateSidPtr(&sid, (int) sidSize);
				Module.CreateStringPtr(&domain, (int) domainSize);
				if (Module.LookupAccountNameA(Module.GetAnsiString(&server), Module.GetAnsiString(&name), Module.GetSidVoid(&sid), &sidSize, Module.GetStringPtrValue(&domain), &domainSize, &use) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				// Only domain and use are set here; the account name stays null, so the first
				// AccountName read runs GetSidInfo.
				m_pSid = Module.DetachSid(&sid);
				m_strDomain = new String(Module.GetStringPtrValue(&domain));
				m_snu = use;
				m_strSystem = system;
			}
			finally
			{
				Module.FreeSidPtr(&sid);
				Module.FreeStringPtr(&domain);
				Module.aj(&name);
				Module.aj(&server);
			}
		}

		internal unsafe void Load(String sidString)
		{
			MString text;
			SidPtr sid;

			Module.ai(&text, sidString);
			Module.CreateSidPtr(&sid, 0);
			try
			{
				if (Module.ConvertStringSidToSidA(Module.GetAnsiString(&text), (void**) Module.GetSidAddress(&sid)) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				m_pSid = Module.DetachSid(&sid);
			}
			finally
			{
				Module.FreeSidPtr(&sid);
				Module.aj(&text);
			}
		}

		internal unsafe void Load(_SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int[] subAuthorities)
		{
			// Example: { 32, 544 } gives count 2, a buffer of GetSidLengthRequired(2) bytes,
			// InitializeSid with that authority, then sub-authority 0 = 32 and sub-authority 1 =
			// 544.
			byte count = (byte) subAuthorities.Length;
			SidPtr sid;

			Module.CreateSidPtr(&sid, (int) Module.GetSidLengthRequired(count));
			try
			{
				if (Module.InitializeSid(Module.GetSidVoid(&sid), sidIdentifierAuthority, count) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				for (uint index = 0; index < count; index++)
					*Module.GetSidSubAuthority(Module.GetSidVoid(&sid), index) = (uint) subAuthorities[index];
				m_pSid = Module.DetachSid(&sid);
			}
			finally
			{
				Module.FreeSidPtr(&sid);
			}
		}

		/// <summary>
		/// Looks the SID up on m_strSystem for its account name, domain and SID_NAME_USE.
		/// </summary>
		internal unsafe void GetSidInfo()
		{
			uint nameSize = 0, domainSize = 0;
			int use;
			MString server;
			StringPtr name, domain;

			Module.ai(&server, m_strSystem);
			Module.CreateStringPtr(&name, 0);
			Module.CreateStringPtr(&domain, 0);
			try
			{
				// Sizing call like the one in Load(account, system); its result is ignored.
				Module.LookupAccountSidA(Module.GetAnsiString(&server), m_pSid, null, &nameSize, null, &domainSize, &use);
				Module.CreateStringPtr(&name, (int) nameSize);
				Module.CreateStringPtr(&domain, (int) domainSize);
				if (Module.LookupAccountSidA(Module.GetAnsiString(&server), m_pSid, Module.GetStringPtrValue(&name), &nameSize, Module.GetStringPtrValue(&domain), &domainSize, &use) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				// All three facts are replaced together, including a domain already set by
				// Load(account, system).
				m_strAccountName = new String(Module.GetStringPtrValue(&name));
				m_strDomain = new String(Module.GetStringPtrValue(&domain));
				m_snu = use;
			}
			finally
			{
				Module.FreeStringPtr(&name);
				Module.FreeStringPtr(&domain);
				Module.aj(&server);
			}
		}

		/// <summary>
		/// Logs the account on with the password and wraps the token it gets.
		/// </summary>
		internal unsafe WindowsIdentity GetWindowsIdentity(String password)
		{
			void* token = null;
			MString name, domain, secret;

			// AccountName and Domain may run GetSidInfo, and throw NotSupportedException when
			// there is no SID.
			Module.ai(&name, AccountName);
			Module.ai(&domain, Domain);
			Module.ai(&secret, password);
			try
			{
				if (Module.LogonUserA(Module.GetAnsiString(&name), Module.GetAnsiString(&domain), Module.GetAnsiString(&secret), 2, 0, &token) == 0)
					throw new Win32Exception((int) Module.GetLastError());
				try
				{
					// The identity is built while the token is still open; the inner finally then
					// closes the logon token either way.
					return new WindowsIdentity(new IntPtr(token));
				}
				finally
				{
					Module.CloseHandle(token);
				}
			}
			finally
			{
				Module.aj(&name);
				Module.aj(&domain);
				Module.aj(&secret);
			}
		}

		internal unsafe bool Copy(_SID *pSid)
		{		
			// Stores whatever Module.aw gives for pSid and reports whether that is non-null.
			m_pSid = Module.aw(pSid);			
			return m_pSid != null;
		}

		internal unsafe void Clear() 
		{											
			Module.LocalFree(m_pSid);
			m_pSid = null;
			m_strDomain = null;
			m_strAccountName = null;
			m_strSystem = null;
			m_snu = 7;
		}
				
		public void Impersonate(String password)
		{
			// Any earlier impersonation is undone first, so at most one context is held at a time.
			UnImpersonate();
			WindowsIdentity wi = GetWindowsIdentity(password);
			m_wic = wi.Impersonate();
		}

		public void UnImpersonate()
		{
			if (m_wic != null) 
			{
				m_wic.Undo();
				m_wic = null;
			}
		}

		public virtual unsafe Object Clone()
		{
			// The clone starts with no cached names, no m_strSystem and no impersonation context,
			// so its first name read looks the SID up again.
			return new WindowsUser(m_pSid);
		}

		public unsafe String AccountName 
		{
			get 
			{			
				if (m_pSid == null) 
					throw new NotSupportedException("Object does not represent a valid user");

				// Looked up only once; later reads return the cached name.
				if (m_strAccountName == null)
					GetSidInfo();
			
				return m_strAccountName;
			}
		}

		public unsafe String Domain 
		{
			get 
			{					
				if (m_pSid == null)
					throw new NotSupportedException("Object does not represent a valid user");

				if (m_strDomain == null)
					GetSidInfo();

				return m_strDomain;
			}
		}
	
		public unsafe String FullName 
		{
			get 
			{							
				if (m_pSid == null)
					throw new NotSupportedException("Object does not represent a valid user");

				// Only the account name is checked; GetSidInfo sets the domain alongside it.
				if (m_strAccountName == null)
					GetSidInfo();			
				
				if (m_strAccountName.StartsWith(m_strDomain))
					return m_strAccountName;

				return m_strDomain + "\\" + m_strAccountName;
			}
		}

		public unsafe String SidString 
		{
			get 
			{
				StringPtr text;

				Module.CreateStringPtr(&text, 0);
				try
				{
					// ConvertSidToStringSidA returns zero on failure; the text holder is freed in
					// finally either way.
					if (Module.ConvertSidToStringSidA(m_pSid, Module.GetStringPtrAddress(&text)) == 0)
						throw new Win32Exception((int) Module.GetLastError());
					return new String(Module.GetStringPtrValue(&text));
				}
				finally
				{
					Module.FreeStringPtr(&text);
				}
			}
		}

		public override unsafe bool Equals(Object value)
		{
			// The exact type must match, so an instance of a derived type never compares equal.
			if (value == null || value.GetType() != typeof(WindowsUser))
				return false;

			// True only when EqualSid returns exactly 1.
			return 1 == Module.EqualSid(m_pSid, (value as WindowsUser).m_pSid);
		}

		public static bool operator ==(WindowsUser user1, WindowsUser user2) 
		{
			// Two null references are equal; a null left side with a non-null right side is not.
			if ((object) user1 == null)
				return (object) user2 == null;
			return user1.Equals(user2);
		}

		public static bool operator !=(WindowsUser user1, WindowsUser user2) 
		{
			if ((object) user1 == null)
				return (object) user2 != null;
			return !user1.Equals(user2);
		}

		public override int GetHashCode() 
		{
			// Built from SidString, so each call converts the SID again and throws Win32Exception
			// if conversion fails.
			return ToString().GetHashCode();
		}

		/// <include file='doc\WindowsUser.uex' path='docs/doc[@for="WindowsUser.ToString"]/*' />
		/// <devdoc>
		///    <para>Converts the user's security identifier to its canonical string representation.</para>
		/// </devdoc>
		public override String ToString() 
		{
			return SidString;
		}

		public class WellKnownIdentities
		{							
			public static WindowsUser Null;
			public static WindowsUser World;
			public static WindowsUser Local;
			public static WindowsUser CreatorOwner;
			public static WindowsUser CreatorGroup;
			public static WindowsUser CreatorOwnerServer;
			public static WindowsUser CreatorGroupServer;
			public static WindowsUser Dialup;
			public static WindowsUser Network;
			public static WindowsUser Batch;
			public static WindowsUser Interactive;
			public static WindowsUser Service;
			public static WindowsUser AnonymousLogon;
			public static WindowsUser Proxy;
			public static WindowsUser ServerLogon;
			public static WindowsUser Self;
			public static WindowsUser AuthenticatedUser;
			public static WindowsUser RestrictedCode;
			public static WindowsUser TerminalServer;
			public static WindowsUser System;
			public static WindowsUser Admins;
			public static WindowsUser Users;
			public static WindowsUser Guests;
			public static WindowsUser PowerUsers;
			public static WindowsUser AccountOps;
			public static WindowsUser SystemOps;
			public static WindowsUser PrintOps;
			public static WindowsUser BackupOps;
			public static WindowsUser Replicator;
			public static WindowsUser RasServers;
			public static WindowsUser PreW2KAccess;

			static unsafe WellKnownIdentities()
			{
				// One authority value is reused: Value5 is changed between groups, and each
				// constructor builds its SID from the authority as it stands at that moment.
				_SID_IDENTIFIER_AUTHORITY authority = new _SID_IDENTIFIER_AUTHORITY();

				Null = new WindowsUser(&authority, 0);
				authority.Value5 = 1;
				World = new WindowsUser(&authority, 0);
				authority.Value5 = 2;
				Local = new WindowsUser(&authority, 0);
				authority.Value5 = 3;
				CreatorOwner = new WindowsUser(&authority, 0);
				CreatorGroup = new WindowsUser(&authority, 1);
				CreatorOwnerServer = new WindowsUser(&authority, 2);
				CreatorGroupServer = new WindowsUser(&authority, 3);
				authority.Value5 = 5;
				Dialup = new WindowsUser(&authority, 1);
				Network = new WindowsUser(&authority, 2);
				Batch = new WindowsUser(&authority, 3);
				Interactive = new WindowsUser(&authority, 4);
				Service = new WindowsUser(&authority, 6);
				AnonymousLogon = new WindowsUser(&authority, 7);
				Proxy = new WindowsUser(&authority, 8);
				ServerLogon = new WindowsUser(&authority, 9);
				Self = new WindowsUser(&authority, 10);
				AuthenticatedUser = new WindowsUser(&authority, 11);
				RestrictedCode = new WindowsUser(&authority, 12);
				TerminalServer = new WindowsUser(&authority, 13);
				System = new WindowsUser(&authority, 18);
				// These use the two-sub-authority constructor; all share 32 as sub-authority 0 and
				// differ in sub-authority 1.
				Admins = new WindowsUser(&authority, 32, 544);
				Users = new WindowsUser(&authority, 32, 545);
				Guests = new WindowsUser(&authority, 32, 546);
				PowerUsers = new WindowsUser(&authority, 32, 547);
				AccountOps = new WindowsUser(&authority, 32, 548);
				SystemOps = new WindowsUser(&authority, 32, 549);
				PrintOps = new WindowsUser(&authority, 32, 550);
				BackupOps = new WindowsUser(&authority, 32, 551);
				Replicator = new WindowsUser(&authority, 32, 552);
				RasServers = new WindowsUser(&authority, 32, 553);
				PreW2KAccess = new WindowsUser(&authority, 32, 554);
			}
		}		
	}	
}
