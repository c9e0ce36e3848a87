/*
 * Combinable bit flags selecting setup parts; License | Ceip, for example, is 2 + 8 = 10.
 */
using System;

namespace PostSharp.Settings
{
    [Flags]
    public enum SetupComponents
    {
        None = 0,
        Vsix = 1,
        License = 1 << 1,
        LicenseAll = 1 << 2,
        Ceip = 1 << 3
    }   
}
