/*
 * Declares a marker attribute, limited to one per target, whose own state is only the
 * AppliesToMethodOnly flag set at construction. Its effect comes from whatever reads it during
 * threading model validation.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Custom attribute allowing you to exclude part of the declaration from threading model validation.
    /// </summary>
    [MulticastAttributeUsage(MulticastTargets.Class | MulticastTargets.Field | MulticastTargets.Method | MulticastTargets.Property, AllowMultiple = false)]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field )]
    public sealed class ExplicitlySynchronizedAttribute : MulticastAttribute
    {
        /// <summary>
        /// Chains to the other constructor, so AppliesToMethodOnly defaults to false.
        /// </summary>
        public ExplicitlySynchronizedAttribute()
            : this( false )
        {
        }

        public ExplicitlySynchronizedAttribute( bool appliesToMethodOnly )
        {
            this.AppliesToMethodOnly = appliesToMethodOnly;
        }

        public bool AppliesToMethodOnly { get; private set; }
       
    }
}
