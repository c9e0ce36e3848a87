/*
 * Aspect interface that needs the diagnostics weaver and names the configuration profile its
 * aspect is bound to.
 */
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics;

[RequirePostSharp( "PostSharp.Patterns.Diagnostics.Weaver", "PostSharp.Patterns.Diagnostics" )]
public interface ILogValueAspect : IAspect
{
    string? ProfileName { get; }
}
