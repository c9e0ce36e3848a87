using System;
using PostSharp.Extensibility;

namespace PostSharp.Constraints
{
    /// <summary>
    /// Base class of the constraints that the weaver checks on the elements they are applied to (scalar) or on the
    /// code that refers to these elements (referential).
    /// </summary>
    [Serializable]
    public abstract class Constraint : MulticastAttribute
    {
        /// <summary>
        /// Gets or sets the severity of the messages written when the constraint is broken.
        /// </summary>
        public SeverityType Severity { get; set; } = SeverityType.Warning;
    }

    /// <summary>
    /// Constraint checked on the element to which it is applied.
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public abstract class ScalarConstraint : Constraint
    {
        /// <summary>
        /// Determines whether the constraint applies to <paramref name="target"/>; <see cref="ValidateCode"/> runs only
        /// when it does.
        /// </summary>
        public virtual bool ValidateConstraint( object target )
        {
            return true;
        }

        /// <summary>
        /// Checks <paramref name="target"/> and writes messages (see <see cref="Message"/>) for what breaks the
        /// constraint.
        /// </summary>
        public abstract void ValidateCode( object target );
    }

    /// <summary>
    /// Constraint checked on the code, in the assembly being built, that refers to the element to which it is
    /// applied.
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public abstract class ReferentialConstraint : Constraint
    {
        /// <summary>
        /// Checks the references to <paramref name="target"/> made by <paramref name="assembly"/>.
        /// </summary>
        [CLSCompliant( false )]
        public abstract void ValidateConstraint( object target, System.Runtime.InteropServices._Assembly assembly );
    }

    /// <summary>
    /// Marks a public element as internal to its assembly: the weaver reports uses from other assemblies.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    [MulticastAttributeUsage( MulticastTargets.AnyType | MulticastTargets.AnyMember )]
    public sealed class InternalAttribute : MulticastAttribute
    {
        public SeverityType Severity { get; set; } = SeverityType.Warning;
    }

    /// <summary>
    /// Marks a public element as usable only from derived types: the weaver reports other uses.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    [MulticastAttributeUsage( MulticastTargets.AnyType | MulticastTargets.AnyMember )]
    public sealed class ProtectedAttribute : MulticastAttribute
    {
        public SeverityType Severity { get; set; } = SeverityType.Warning;
    }

    /// <summary>
    /// Marks a public interface or class that other assemblies may use but not implement or derive from.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = false )]
    [MulticastAttributeUsage( MulticastTargets.Class | MulticastTargets.Interface )]
    public sealed class InternalImplementAttribute : MulticastAttribute
    {
        public SeverityType Severity { get; set; } = SeverityType.Warning;
    }
}
