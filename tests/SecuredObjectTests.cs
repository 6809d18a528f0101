/*
 * Checks how a file's access list and audit list are read, changed and written back, and how its
 * group is set. Each helper builds a new SecuredObject from the path, so every read shows what
 * earlier calls actually wrote to the file rather than what an in-memory list holds. xUnit makes a
 * new instance for each test, so every test gets its own temporary file, which Dispose deletes.
 * Group changes are checked with the external stat command instead of through the library.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.Security;
using Xunit;

namespace Security.Tests
{
	public class SecuredObjectTests : IDisposable
	{
		/// <summary>
		/// GetTempFileName creates the file on construction; the tests expect it to start with a
		/// null access list.
		/// </summary>
		readonly string m_path = Path.GetTempFileName();
		readonly WindowsUser m_nobody = new WindowsUser("nobody");
		readonly WindowsUser m_root = new WindowsUser("root");

		public void Dispose()
		{
			File.Delete(m_path);
		}

		/// <summary>
		/// A fresh SecuredObject on every call means the returned list reflects the file's current
		/// state, not a cached one.
		/// </summary>
		PermissionsList Permissions()
		{
			return new SecuredObject(m_path, SecuredObjectType.FileObject).Permissions;
		}

		AuditingList Auditing()
		{
			return new SecuredObject(m_path, SecuredObjectType.FileObject).Auditing;
		}

		/// <summary>
		/// Trustee is compared with WindowsUser equality, so a user built by name matches one read
		/// back from the file.
		/// </summary>
		static void AssertEntry(AccessEntry entry, AceType type, WindowsUser trustee, AccessRights rights, AceInheritanceFlags flags)
		{
			Assert.Equal(type, entry.Type);
			Assert.Equal(trustee, entry.Trustee);
			Assert.Equal(rights, entry.Rights);
			Assert.Equal(flags, entry.Inheritance);
		}

		string FileGroup()
		{
			// Prints the numeric group id; the output is read to the end before WaitForExit so the
			// child cannot block on a full pipe.
			Process stat = Process.Start(new ProcessStartInfo("stat", "-c %g " + m_path) { RedirectStandardOutput = true, UseShellExecute = false });
			string gid = stat.StandardOutput.ReadToEnd().Trim();
			stat.WaitForExit();
			return gid;
		}

		[Fact]
		public void GrantDenyAndSetAccess()
		{
			// Two grants to nobody with the same flags merge into one entry with rights ORed,
			// while the ObjectInherit grant stays separate. The deny entry reads back first even
			// though it was written last.
			Assert.True(Permissions().IsNull);
			Permissions().GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			Permissions().GrantAccess(m_nobody, AccessRights.FileExecute, AceInheritanceFlags.None);
			Permissions().GrantAccess(m_nobody, AccessRights.FileWrite, AceInheritanceFlags.ObjectInherit);
			Permissions().DenyAccess(m_root, AccessRights.Delete, AceInheritanceFlags.None);
			PermissionsList perms = Permissions();
			Assert.Equal(3, perms.Count);
			AssertEntry(perms[0], AceType.AccessDenied, m_root, AccessRights.Delete, AceInheritanceFlags.None);
			AssertEntry(perms[1], AceType.AccessAllowed, m_nobody, AccessRights.FileRead | AccessRights.FileExecute, AceInheritanceFlags.None);
			AssertEntry(perms[2], AceType.AccessAllowed, m_nobody, AccessRights.FileWrite, AceInheritanceFlags.ObjectInherit);

			// SetAccess replaces every entry for the trustee, the new deny included, so nobody
			// ends with one allow entry and the count drops from 4 to 2.
			Permissions().DenyAccess(m_nobody, AccessRights.Delete, AceInheritanceFlags.None);
			Permissions().SetAccess(m_nobody, AccessRights.FileReadExecute, AceInheritanceFlags.None);
			perms = Permissions();
			Assert.Equal(2, perms.Count);
			AssertEntry(perms[0], AceType.AccessDenied, m_root, AccessRights.Delete, AceInheritanceFlags.None);
			AssertEntry(perms[1], AceType.AccessAllowed, m_nobody, AccessRights.FileReadExecute, AceInheritanceFlags.None);
			Assert.Throws<ArgumentOutOfRangeException>(() => perms[2]);
		}

		[Fact]
		public void AccessEntryOverloads()
		{
			// The AccessEntry overloads behave like the flag overloads; SetAccess on root replaces
			// its deny entry with an allow entry.
			Permissions().GrantAccess(new AccessEntry(m_nobody, AccessRights.FileRead, AceInheritanceFlags.ContainerInherit));
			Permissions().DenyAccess(new AccessEntry(m_root, AccessRights.FileWrite, AceInheritanceFlags.None));
			Permissions().SetAccess(new AccessEntry(m_root, AccessRights.FileModify, AceInheritanceFlags.None));
			PermissionsList perms = Permissions();
			Assert.Equal(2, perms.Count);
			AssertEntry(perms[0], AceType.AccessAllowed, m_nobody, AccessRights.FileRead, AceInheritanceFlags.ContainerInherit);
			AssertEntry(perms[1], AceType.AccessAllowed, m_root, AccessRights.FileModify, AceInheritanceFlags.None);
		}

		[Fact]
		public void AuditSuccessAndFailure()
		{
			// Success and failure audits are kept apart by flag, and failure rights merge:
			// FileWrite then Delete read back as one entry with both.
			Auditing().SetAuditSuccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			Auditing().SetAuditFailure(new AccessEntry(m_nobody, AccessRights.FileWrite, AceInheritanceFlags.None));
			Auditing().SetAuditFailure(m_nobody, AccessRights.Delete, AceInheritanceFlags.None);
			AuditingList audit = Auditing();
			Assert.Equal(2, audit.Count);
			AssertEntry(audit[0], AceType.SystemAudit, m_nobody, AccessRights.FileRead, AceInheritanceFlags.SuccessfulAccess);
			AssertEntry(audit[1], AceType.SystemAudit, m_nobody, AccessRights.FileWrite | AccessRights.Delete, AceInheritanceFlags.FailedAccess);
			// Writing audit entries leaves the access list null.
			Assert.True(Permissions().IsNull);
		}

		[Fact]
		public void BatchIsWrittenAtEndUpdate()
		{
			PermissionsList perms = Permissions();
			// Between BeginUpdate and EndUpdate the changes stay in memory; a fresh read still
			// sees a null list until EndUpdate writes them.
			perms.BeginUpdate();
			perms.GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			perms.DenyAccess(m_nobody, AccessRights.FileWrite, AceInheritanceFlags.None);
			Assert.True(Permissions().IsNull);
			perms.EndUpdate();
			Assert.Equal(2, Permissions().Count);
		}

		[Fact]
		public void ClearLeavesNullAcl()
		{
			Permissions().GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			Assert.False(Permissions().Empty);
			// Clear writes a null list, not an empty one.
			Permissions().Clear();
			Assert.True(Permissions().IsNull);
		}

		[Fact]
		public void ClonedListDoesNotReachObject()
		{
			Permissions().GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			// A clone is detached: its changes are never written, so the file keeps 1 entry while
			// the clone has 2.
			PermissionsList clone = (PermissionsList) Permissions().Clone();
			clone.DenyAccess(m_root, AccessRights.FileWrite, AceInheritanceFlags.None);
			Assert.Equal(2, clone.Count);
			Assert.Equal(1, Permissions().Count);
		}

		[Fact]
		public void EnumerationAndCopyTo()
		{
			Permissions().GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			Permissions().DenyAccess(m_root, AccessRights.FileWrite, AceInheritanceFlags.None);
			PermissionsList perms = Permissions();
			int count = 0;
			foreach (AccessEntry entry in perms)
				Assert.Equal(count++ == 0 ? AceType.AccessDenied : AceType.AccessAllowed, entry.Type);
			Assert.Equal(2, count);
			AccessEntry[] entries = new AccessEntry[3];
			// Index 1 fills slots 1 and 2 of the 3-slot array; from index 2 only one slot is left
			// for two entries, hence ArgumentException.
			perms.CopyTo(entries, 1);
			Assert.Equal(m_nobody, entries[2].Trustee);
			Assert.Throws<ArgumentNullException>(() => perms.CopyTo(null, 0));
			Assert.Throws<ArgumentException>(() => perms.CopyTo(entries, 2));
		}

		[Fact]
		public void InheritedEntriesFollowExplicitOnes()
		{
			// An entry flagged Inherited turns on InheritFromParent, and explicit entries are
			// ordered before inherited ones.
			Permissions().GrantAccess(m_root, AccessRights.FileRead, AceInheritanceFlags.Inherited);
			Assert.True(Permissions().InheritFromParent);
			Permissions().GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
			PermissionsList perms = Permissions();
			Assert.Equal(m_nobody, perms[0].Trustee);
			Assert.Equal(AceInheritanceFlags.Inherited, perms[1].Inheritance);
			// Clearing the in-memory list also resets InheritFromParent.
			perms.Clear();
			Assert.False(perms.InheritFromParent);
		}

		[Fact]
		public void GroupByNameAndByHandle()
		{
			new SecuredObject(m_path, SecuredObjectType.FileObject).Group = new WindowsUser("nogroup");
			Assert.Equal("65534", FileGroup());
			using (FileStream stream = File.OpenRead(m_path))
			{
				// The handle comes from a read-only stream, yet group and access changes made
				// through it persist and are read back by path after the stream closes.
				SecuredObject byHandle = new SecuredObject(stream.SafeFileHandle.DangerousGetHandle(), SecuredObjectType.FileObject);
				byHandle.Group = new WindowsUser("Unix Group\\root");
				byHandle.Permissions.GrantAccess(m_nobody, AccessRights.FileRead, AceInheritanceFlags.None);
				// Setting the group to a user account fails with a Win32Exception.
				Assert.Equal(1308, Assert.Throws<Win32Exception>(() => byHandle.Group = m_nobody).NativeErrorCode);
			}
			Assert.Equal("0", FileGroup());
			Assert.Equal(m_nobody, Permissions()[0].Trustee);
		}

		[Fact]
		public void MissingFile()
		{
			// Construction succeeds for a missing path; the error surfaces only when the security
			// data is read or written.
			SecuredObject missing = new SecuredObject(m_path + ".missing", SecuredObjectType.FileObject);
			Assert.Equal(2, Assert.Throws<Win32Exception>(() => missing.Permissions).NativeErrorCode);
			Assert.Equal(2, Assert.Throws<Win32Exception>(() => missing.Group = new WindowsUser("nogroup")).NativeErrorCode);
		}
	}
}
