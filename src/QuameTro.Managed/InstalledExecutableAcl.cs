/*
 * A file moved into place keeps the security it was given where it was written, such as the
 * SYSTEM-only maintenance-state folder. EnsureInherited gives it an empty, unprotected DACL, which
 * Windows fills with the entries its folder passes on, so users may run the agent again.
 */
using System.Security.AccessControl;

namespace QuameTro.Managed;

internal static class InstalledExecutableAcl
{
    public static void EnsureInherited(string path)
    {
        FileSecurity security = new();
        // "D:" is an empty DACL. A null DACL, which a new FileSecurity holds, would allow everyone
        // everything.
        security.SetSecurityDescriptorSddlForm("D:", AccessControlSections.Access);
        security.SetAccessRuleProtection(false, false);
        new FileInfo(path).SetAccessControl(security);
    }
}
