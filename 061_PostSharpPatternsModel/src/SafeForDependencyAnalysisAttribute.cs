using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Indicates that a property is safe for dependency analysis i.e. it doesn't read
    /// any dependency source (a property with the [dependsOn] pseudo-custom attribute
    /// in a specification).
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class SafeForDependencyAnalysisAttribute : Attribute { }
}
