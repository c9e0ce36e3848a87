using System.Collections.Generic;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// An object that takes part in the ordering of aspects and transformations (<see cref="AspectDependencyResolver"/>):
    /// the effects it has, the dependencies it declares and whether it commutes with the others.
    /// </summary>
    public interface IAspectDependencyObject
    {
        bool HasEffect( string effect );

        IList<AspectDependency> Dependencies { get; }

        string GetDisplayName();

        bool IsCommutative { get; }
    }

    /// <summary>
    /// A dependency object that compares itself with another one (in place of the dependencies alone).
    /// </summary>
    public interface IComparableAspectDependencyObject : IAspectDependencyObject
    {
        bool CompareTo( MetadataDeclaration targetElement, IAspectDependencyObject right, out AspectDependencyPosition position );
    }

    /// <summary>
    /// A dependency object that may tell that a conflict with another object is no conflict.
    /// </summary>
    public interface IAspectDependencyObjectIgnoreConflict : IAspectDependencyObject
    {
        bool IgnoreConflict( IAspectDependencyObject right );
    }
}
