/*
 * Checks how WindowsUser resolves account names, SID strings and tokens, and how it compares,
 * clones and impersonates. Lookup failures surface as Win32Exception with a native error code.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using Microsoft.Win32.Security;
using Xunit;

namespace Security.Tests
{
	public class WindowsUserTests
	{
		[Fact]
		public void UserByName()
		{
			WindowsUser root = new WindowsUser("root");
			Assert.Equal("root", root.AccountName);
			Assert.Equal("Unix User", root.Domain);
			Assert.Equal("Unix User\\root", root.FullName);
			Assert.Equal("S-1-22-1-0", root.SidString);
		}

		[Fact]
		public void NamesResolveWellKnownThenUsersThenGroups()
		{
			// An unqualified name matches a well-known account before a Unix group, so "users"
			// gives the built-in SID; the domain prefix selects the Unix group instead.
			Assert.Equal("S-1-5-32-545", new WindowsUser("users").SidString);
			Assert.Equal("S-1-22-2-100", new WindowsUser("Unix Group\\users").SidString);
			Assert.Equal("S-1-22-2-0", new WindowsUser("Unix Group\\root", null).SidString);
			Assert.Equal("Unix Group\\nogroup", new WindowsUser("nogroup").FullName);
			// Qualifying with a domain where the name does not exist fails rather than falling
			// back.
			Assert.Equal(1332, Assert.Throws<Win32Exception>(() => new WindowsUser("BUILTIN\\root")).NativeErrorCode);
		}

		[Fact]
		public void UserBySidString()
		{
			Assert.Equal("Unix User\\root", new WindowsUser("S-1-22-1-0").FullName);
			Assert.Equal("Everyone", new WindowsUser("S-1-1-0").FullName);
			// A malformed SID fails in the constructor, but a well-formed unknown one constructs
			// and fails only when its name is read.
			Assert.Equal(1332, Assert.Throws<Win32Exception>(() => new WindowsUser("S-1-x")).NativeErrorCode);
			Assert.Equal(1332, Assert.Throws<Win32Exception>(() => new WindowsUser("S-1-5-99").AccountName).NativeErrorCode);
		}

		[Fact]
		public void UserFromToken()
		{
			WindowsIdentity current = WindowsIdentity.GetCurrent();
			WindowsUser user = new WindowsUser(current.Token);
			// AccountName carries the name without the domain.
			Assert.Equal(current.Name, user.AccountName);
			Assert.Equal("Unix User", user.Domain);
		}

		[Fact]
		public void WellKnownIdentities()
		{
			Assert.Equal("S-1-0-0", WindowsUser.WellKnownIdentities.Null.SidString);
			Assert.Equal("Everyone", WindowsUser.WellKnownIdentities.World.FullName);
			Assert.Equal("S-1-3-1", WindowsUser.WellKnownIdentities.CreatorGroup.SidString);
			Assert.Equal("NT AUTHORITY\\SYSTEM", WindowsUser.WellKnownIdentities.System.FullName);
			Assert.Equal("S-1-5-18", WindowsUser.WellKnownIdentities.System.SidString);
			Assert.Equal("BUILTIN\\Administrators", WindowsUser.WellKnownIdentities.Admins.FullName);
			Assert.Equal("S-1-5-32-554", WindowsUser.WellKnownIdentities.PreW2KAccess.SidString);
			// A well-known identity equals the same account looked up by name.
			Assert.Equal(WindowsUser.WellKnownIdentities.Users, new WindowsUser("BUILTIN\\Users"));
		}

		[Fact]
		public void EqualityHashAndClone()
		{
			WindowsUser root = new WindowsUser("root");
			WindowsUser bySid = new WindowsUser("S-1-22-1-0");
			WindowsUser clone = (WindowsUser) root.Clone();
			// Equality follows the SID, so the name and SID-string constructions are equal and
			// hash alike, while user root and group root differ.
			Assert.True(root == bySid);
			Assert.Equal(root.GetHashCode(), bySid.GetHashCode());
			Assert.Equal(root, clone);
			Assert.Equal("root", clone.AccountName);
			Assert.True(root != new WindowsUser("Unix Group\\root"));
			Assert.False(root.Equals(null));
			// The operator handles two nulls without dereferencing either.
			Assert.True((WindowsUser) null == null);
		}

		[Fact]
		public void ImpersonateAndUndo()
		{
			WindowsUser nobody = new WindowsUser("nobody");
			string self = WindowsIdentity.GetCurrent().Name;
			try
			{
				nobody.Impersonate("any password");
				Assert.Equal("nobody", WindowsIdentity.GetCurrent().Name);
			}
			finally
			{
				// UnImpersonate runs in finally so a failed assertion cannot leave later tests
				// running as nobody.
				nobody.UnImpersonate();
			}
			Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
			// Impersonating a group account fails.
			Assert.Equal(1326, Assert.Throws<Win32Exception>(() => new WindowsUser("nogroup").Impersonate("")).NativeErrorCode);
		}
	}
}
