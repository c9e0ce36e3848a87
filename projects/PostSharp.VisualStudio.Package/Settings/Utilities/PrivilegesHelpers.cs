using System.Security.Principal;

namespace PostSharp.Settings.Utilities
{
    // In no part; written from its callers (the package's utilities ask whether the IDE runs as an administrator).
    internal static class PrivilegesHelpers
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
