using System;
using PostSharp.Extensibility;

namespace PostSharp.Constraints
{
    // Constraints are multicast attributes that the weaver validates at build time: a scalar constraint checks the
    // element it is applied to, a referential constraint checks the code that references that element.

    /// <summary>
    /// Base class of constraints that check the element to which they are applied.
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public abstract class ScalarConstraint : MulticastAttribute
    {
        /// <summary>
        /// Checks, at build time, an element to which the constraint is applied; reports problems as messages.
        /// </summary>
        public abstract void ValidateCode( object target );

        /// <summary>
        /// Gets whether the constraint may be applied to an element at all.
        /// </summary>
        public virtual bool ValidateConstraint( object target )
        {
            return true;
        }
    }

    /// <summary>
    /// Base class of constraints that check the code referencing the element to which they are applied.
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public abstract class ReferentialConstraint : MulticastAttribute
    {
        protected ReferentialConstraint()
        {
            this.Severity = SeverityType.Warning;
        }

        /// <summary>
        /// Gets or sets the severity of the messages that the constraint reports.
        /// </summary>
        public SeverityType Severity { get; set; }

        /// <summary>
        /// Checks the references to an element from an assembly.
        /// </summary>
        [CLSCompliant( false )]
        public abstract void ValidateConstraint( object target, System.Runtime.InteropServices._Assembly assembly );
    }

    /// <summary>
    /// The marked element, although public, may be used only inside its own assembly.
    /// </summary>
    [MulticastAttributeUsage( MulticastTargets.AnyType | MulticastTargets.AnyMember )]
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class InternalAttribute : MulticastAttribute
    {
    }

    /// <summary>
    /// The marked interface, although public, may be implemented only inside its own assembly.
    /// </summary>
    [MulticastAttributeUsage( MulticastTargets.Interface )]
    [AttributeUsage( AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
    public sealed class InternalImplementAttribute : MulticastAttribute
    {
    }
}
