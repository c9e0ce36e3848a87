/*
 * Three installer action values; None comes first, so it is the enum's default zero value.
 */
using System.Reflection;

namespace PostSharp.Sdk.User
{
    [Obfuscation(ApplyToMembers = true, Exclude = true)]
    enum VsxInstallerAction
    {
        None,
        Install,
        Upgrade,
    }
}
