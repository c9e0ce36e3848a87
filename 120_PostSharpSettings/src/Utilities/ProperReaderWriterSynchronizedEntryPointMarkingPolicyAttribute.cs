/*
 * Build-time constraint multicast to public instance methods. It selects those declared in classes
 * marked with ReaderWriterSynchronizedAttribute, excluding property and event accessors. It then
 * hands each one to the shared validator, which reports a method that lacks the required
 * entry-point marking.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Applied to an assembly; only public instance methods are candidates.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    [MulticastAttributeUsage( MulticastTargets.Method,
        TargetMemberAttributes = MulticastAttributes.Instance | MulticastAttributes.Public )]
    public sealed class ProperReaderWriterSynchronizedEntryPointMarkingPolicyAttribute : ScalarConstraint
    {
        private static readonly EntryPointValidator validator = new EntryPointValidator( "MY018",
            "The method {0} must ve marked with {1} because it is a public method  of reader-writer-synchronized classes." );

        [SuppressMessage( "Usage", "CA1062:Validate arguments of public methods", Justification = "<Pending>" )]
        public override bool ValidateConstraint( object target )
        {
            MethodInfo method = (MethodInfo) target;

            // Only the declaring type's attribute is checked, so methods of other types are left
            // out.
            if ( !method.DeclaringType!.IsDefined( typeof(ReaderWriterSynchronizedAttribute) ) )
            {
                return false;
            }

            // Accessors are recognised by the special-name flag and a get_, set_, add_, remove_ or
            // raise_ prefix.
            if ( method.IsPropertyAccessor() || method.IsEventAccessor() )
            {
                return false;
            }

            return true;
        }

        [SuppressMessage( "Usage", "CA1062:Validate arguments of public methods", Justification = "<Pending>" )]
        public override void ValidateCode( object target )
        {
            MethodInfo method = (MethodInfo) target;

            // Runs only for methods that passed ValidateConstraint.
            validator.Validate( method );
        }
    }
}
