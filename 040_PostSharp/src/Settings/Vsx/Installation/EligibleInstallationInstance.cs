/*
 * Marks an installation instance as eligible; it adds nothing to its immutable base.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx.Installation
{
    [Immutable]
    internal class EligibleInstallationInstance : InstallationInstance
    {
    }
}
