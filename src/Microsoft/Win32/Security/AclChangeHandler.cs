/*
 * Called by AccessList.Commit with the list whose ACL changed.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Microsoft.Win32.Security
{
    internal delegate void AclChangeHandler(AccessList acl);
}
