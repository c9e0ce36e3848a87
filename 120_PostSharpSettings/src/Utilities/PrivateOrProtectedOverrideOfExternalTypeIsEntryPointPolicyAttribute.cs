/*
 * Build-time constraint applied to an assembly and multicast to its protected instance virtual
 * methods. It flags overrides whose base definition lies in a type with no thread-aware or
 * explicitly synchronized attribute. ValidateConstraint filters the candidates, and ValidateCode
 * passes each remaining method to the shared validator.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Multicasting reaches only protected, instance, virtual methods of the assembly.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    [MulticastAttributeUsage( MulticastTargets.Method,
        TargetMemberAttributes = MulticastAttributes.Protected | MulticastAttributes.Instance |
                                 MulticastAttributes.Virtual )]
    public sealed class PrivateOrProtectedOverrideOfExternalTypeIsEntryPointPolicyAttribute : ScalarConstraint
    {
        /// <summary>
        /// Shared by all instances; the message takes the method as {0} and the required attribute
        /// as {1}.
        /// </summary>
        private static readonly EntryPointValidator validator = new EntryPointValidator("MY025",
            "The method {0} must be marked with {1} because it is overridden from a non-thread-aware type.");

        public override bool ValidateConstraint( object target )
        {
            MethodInfo method = (MethodInfo) target;
            // Abstract methods have no body to mark, so they are skipped.
            if ( method.IsAbstract )
            {
                return false;
            }
            
            Type containingType = ( method.DeclaringType );
            // Methods of aspect types and of dynamically advisable collections are skipped.
            if ( typeof(IAspect).IsAssignableFrom( containingType ) )
            {
                return false;
            }

            if ( typeof(IDynamicallyAdvisableCollection).IsAssignableFrom( containingType ) )
            {
                return false;
            }
            
            // Compiler-generated methods, and members carrying GeneratedCodeAttribute or declared
            // in a type that carries it, are skipped.
            if ( method.IsGenerated() )
            {
                return false;
            }
            
            // If the method if not overridden, return.
            Type baseDeclaringType = method.GetBaseDefinition().DeclaringType;
            // When the base definition is declared in the same type, the method introduces the
            // slot rather than overriding one.
            if ( baseDeclaringType == containingType )
            {
                return false;
            }

            // If the base type is thread-aware, return.
            if ( ReflectionSearch.GetCustomAttributesOnTarget( baseDeclaringType, ReflectionSearchOptions.IncludeDerivedTypes )
                                 .Any( a => a.Attribute is IThreadAware ||
                                            a.Attribute is
                                                ExplicitlySynchronizedAttribute ) )
            {
                // Searching with IncludeDerivedTypes also counts attributes inherited by the base
                // type.
                return false;
            }

            // Returning true sends the method on to ValidateCode.
            return true;
        }
        public override void ValidateCode( object target )
        {
            MethodInfo method = ( (MethodInfo) target );
            // The validator decides whether the method already has the required entry-point
            // marking and reports it if not.
            validator.Validate( method );
        }
    }
}
