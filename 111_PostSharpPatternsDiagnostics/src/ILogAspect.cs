using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics;

/// <summary>
/// Defines a portion of logging aspect configuration. Usually part of a custom logging aspect.
/// </summary>
[RequirePostSharp( "PostSharp.Patterns.Diagnostics.Weaver", "PostSharp.Patterns.Diagnostics" )]
public interface ILogAspect : IAspect
{
    /// <summary>
    /// Gets the key of the configuration profile to which the current aspect is bound.
    /// </summary>
    string? ProfileName { get; }
}
