// Stands in for the marker attribute of the build tool that shares internal source files between packages, as the
// pattern-library files name it without importing its namespace. The marker has no effect on the compiled code.
using System;

namespace PostSharp.Patterns
{
    [AttributeUsage( AttributeTargets.All, Inherited = false )]
    internal sealed class ExplicitCrossPackageInternalAttribute : Attribute
    {
    }
}
