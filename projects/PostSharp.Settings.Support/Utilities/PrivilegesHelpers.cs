using System.Security.Principal;

namespace PostSharp.Settings.Utilities
{
    // In no part; written from its callers (the package's utilities ask whether the IDE runs as an administrator; the
    // compiled-images manager whether it may install into the GAC or must start the command line elevated).
    public static class PrivilegesHelpers
    {
        public static bool IsUserAnAdmin()
        {
            using ( var identity = WindowsIdentity.GetCurrent() )
            {
                return new WindowsPrincipal( identity ).IsInRole( WindowsBuiltInRole.Administrator );
            }
        }
    }
}
