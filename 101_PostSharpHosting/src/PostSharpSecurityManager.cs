/*
 * Resolves policy for any evidence to an unrestricted permission set, and is exposed as the domain
 * manager's HostSecurityManager.
 */
using System.Security;

namespace PostSharp.Hosting
{
    internal sealed class PostSharpSecurityManager : HostSecurityManager
    {
        public override HostSecurityManagerOptions Flags => HostSecurityManagerOptions.HostResolvePolicy;

        public override PermissionSet ResolvePolicy( System.Security.Policy.Evidence evidence )
        {
            return new PermissionSet( System.Security.Permissions.PermissionState.Unrestricted );
        }
    }
}
