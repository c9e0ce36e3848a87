// Stands in for the marker attribute of the build tool that shares internal source files between packages
// (namespace ExplicitCrossPackageInternal). The marker has no effect on the compiled code.
using System;

namespace ExplicitCrossPackageInternal
{
    [AttributeUsage( AttributeTargets.All, Inherited = false )]
    internal sealed class ExplicitCrossPackageInternalAttribute : Attribute
    {
    }
}
