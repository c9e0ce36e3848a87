/*
 * Matches an aspect object whose weaver's aspect type is assignable to a required type, and
 * describes that requirement for messages.
 */
using System;
using System.Globalization;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver.Dependencies;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    /// <summary>
    /// Condition that matches an aspect type.
    /// </summary>
    public sealed class AspectTypeDependencyCondition : AspectDependencyCondition
    {
        /// <summary>
        /// The required type; its Module is the target module into which the other side's type is
        /// translated.
        /// </summary>
        readonly ITypeSignature aspectType;

        /// <summary>
        /// Initializes a new <see cref="AspectTypeDependencyCondition"/>.
        /// </summary>
        public AspectTypeDependencyCondition( ITypeSignature aspectType )
        {
            this.aspectType = aspectType;
        }

        /// <inheritdoc />
        public sealed override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            // Objects that are not tied to an aspect weaver instance never match.
            IAspectInstanceAwareDependencyObject rightAspectWeaver = right as IAspectInstanceAwareDependencyObject;
            if (rightAspectWeaver == null)
                return false;

            // The right object's aspect type is first translated into the required type's module,
            // so that both signatures belong to the same module when IsAssignableTo compares them.
            return rightAspectWeaver.AspectWeaverInstance.AspectWeaver.AspectType.Translate(this.aspectType.Module).IsAssignableTo(this.aspectType );


        }

        /// <inheritdoc />
        public sealed override string FormatCondition( IAspectDependencyObject right )
        {
            return string.Format( "is derived from {0}", this.aspectType );
        }


        /// <inheritdoc />
        public override string ToString()
        {
            return String.Format( CultureInfo.InvariantCulture, "AspectType={0}", this.aspectType );
        }
    }

}
