using System;
using System.ComponentModel;
using Microsoft.Win32.Security;

namespace Example
{
	/// <summary>
	/// Grants an account read access to a file, denies it write access, audits its failed writes,
	/// prints the file's entries as read back, then makes the account the file's group.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Example.exe FILE ACCOUNT");
				return 2;
			}

			WindowsUser account = new WindowsUser(args[1]);
			Console.WriteLine("account: {0} {1}", account.FullName, account.SidString);

			SecuredObject file = new SecuredObject(args[0], SecuredObjectType.FileObject);
			file.Permissions.GrantAccess(account, AccessRights.FileRead, AceInheritanceFlags.None);
			file.Permissions.DenyAccess(account, AccessRights.FileWrite, AceInheritanceFlags.None);
			file.Auditing.SetAuditFailure(account, AccessRights.FileWrite, AceInheritanceFlags.None);

			SecuredObject readBack = new SecuredObject(args[0], SecuredObjectType.FileObject);
			foreach (AccessEntry entry in readBack.Permissions)
				Console.WriteLine("permission: {0} {1} {2}", entry.Type, entry.Trustee.FullName, entry.Rights);
			foreach (AccessEntry entry in readBack.Auditing)
				Console.WriteLine("auditing: {0} {1} {2}", entry.Type, entry.Trustee.FullName, entry.Rights);

			try
			{
				file.Group = account;
				Console.WriteLine("group: {0}", account.FullName);
			}
			catch (Win32Exception e)
			{
				Console.WriteLine("group: {0}", e.Message);
			}
			return 0;
		}
	}
}
