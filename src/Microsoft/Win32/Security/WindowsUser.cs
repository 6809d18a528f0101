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
		internal int			m_snu;
		internal WindowsImpersonationContext m_wic;
	
		/// <summary>
		/// Wraps the user that the given access token belongs to; the raw handle is passed on as a
		/// pointer without taking ownership of it.
		/// </summary>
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
		
		/// <summary>
		/// A string that starts with "S-1-" is first tried as a SID string; if that load fails with
		/// a Win32Exception it falls back to an account name lookup on the local system.
		/// </summary>
		public unsafe WindowsUser(String accountName)
		{
			m_pSid = null;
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
			this.m_pSid = null;
			int[] subAuthorities = new int[2];
			subAuthorities[0] = subAuthority1;
			subAuthorities[1] = subAuthority2;
			this.Load(sidIdentifierAuthority, subAuthorities);
		}
		
		internal unsafe WindowsUser(_SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int subAuthority1)
		{
			this.m_pSid = null;
			int[] subAuthorities = new int[1];
			subAuthorities[0] = subAuthority1;
			this.Load(sidIdentifierAuthority, subAuthorities);
		}
		
		/// <summary>
		/// Takes a private copy of the SID, so the caller's buffer may be freed or reused
		/// afterwards, as it is for SIDs read out of an ACE.
		/// </summary>
		internal unsafe WindowsUser(_SID *pSid) 
		{			
			m_pSid = null;
			m_snu = 7;
			Copy(pSid);											
		}
		
		
		internal unsafe bool Copy(_SID *pSid)
		{		
			// Returns false when no copy could be made; m_pSid is then null, and the name
			// properties throw NotSupportedException.
			m_pSid = Module.aw(pSid);			
			return m_pSid != null;
		}

		/// <summary>
		/// Frees the SID copy and drops the cached names, so the next name property read looks them
		/// up again.
		/// </summary>
		internal unsafe void Clear() 
		{											
			Module.LocalFree(m_pSid);
			m_pSid = null;
			m_strDomain = null;
			m_strAccountName = null;
			m_strSystem = null;
			m_snu = 7;
		}
				
		/// <summary>
		/// Any earlier impersonation is undone first, so that only one context is held at a time
		/// and it can always be undone.
		/// </summary>
		public void Impersonate(String password)
		{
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

		/// <summary>
		/// The clone holds its own SID copy and gets its names again on demand; it does not carry
		/// over any impersonation.
		/// </summary>
		public virtual unsafe Object Clone()
		{
			return new WindowsUser(m_pSid);
		}

		public unsafe String AccountName 
		{
			get 
			{			
				if (m_pSid == null) 
					throw new NotSupportedException("Object does not represent a valid user");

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
	
		/// <summary>
		/// Assumes the lookup fills in both the domain and the account name; when the account name
		/// already starts with the domain it is returned as it is, otherwise the result is
		/// "DOMAIN\name".
		/// </summary>
		public unsafe String FullName 
		{
			get 
			{							
				if (m_pSid == null)
					throw new NotSupportedException("Object does not represent a valid user");

				if (m_strAccountName == null)
					GetSidInfo();			
				
				if (m_strAccountName.StartsWith(m_strDomain))
					return m_strAccountName;

				return m_strDomain + "\\" + m_strAccountName;
			}
		}

		/// <summary>
		/// Only an exact WindowsUser type compares equal; subclasses do not. The SIDs are compared
		/// by value, not by reference.
		/// </summary>
		public override unsafe bool Equals(Object value)
		{
			if (value == null || value.GetType() != typeof(WindowsUser))
				return false;

			return 1 == Module.EqualSid(m_pSid, (value as WindowsUser).m_pSid);
		}

		/// <summary>
		/// The cast to object avoids calling this operator again while checking for null.
		/// </summary>
		public static bool operator ==(WindowsUser user1, WindowsUser user2) 
		{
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

		/// <summary>
		/// Hashes the SID string, so users with equal SIDs get equal hash codes, as Equals
		/// requires.
		/// </summary>
		public override int GetHashCode() 
		{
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
		}		
	}	
}
