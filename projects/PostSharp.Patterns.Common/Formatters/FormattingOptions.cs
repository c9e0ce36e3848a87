// The same declaration (internal there; public as 022's public IOptionAwareFormatter needs) stands in 095's aggregate file Patterns/Diagnostics/PatternsInterfaces.cs,
// which is left out of the build (it mixes declarations of the common, model, recording and threading libraries);
// the formatters of 095 use it.
using System;
using ExplicitCrossPackageInternal;

namespace PostSharp.Patterns.Formatters
{
    [Flags]
    [ExplicitCrossPackageInternal]
    public enum FormattingOptions
    {
        Default = 0,
        Unquoted = 1
    }
}
