/*
 * Constraint, applied through assembly-level multicasting to instance methods, that reports error
 * MY021 when an async method of an actor type is marked ExplicitlySynchronized. ValidateConstraint
 * narrows the targets to methods of non-interface types carrying ActorAttribute whose state
 * machine is async or async iterator. ValidateCode then checks only those methods for the
 * attribute.
 */
using System;
using System.Reflection;

using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    [AttributeUsage( AttributeTargets.Assembly )]
    [MulticastAttributeUsage( MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Instance )]
    public sealed class NoExplicitlySynchronizedMethodsInActorsPolicyAttribute : ScalarConstraint
    {
        public override bool ValidateConstraint( object target )
        {
            MethodInfo method = (MethodInfo) target;
            Type declaringType = method.DeclaringType;

            // Ignore interfaces
            if ( declaringType.IsInterface )
            {
                return false;
            }

            // Ignore non-actors
            if ( !declaringType.IsDefined( typeof(ActorAttribute) ) )
            {
                return false;
            }

            // Ignore methods that are not async
            StateMachineKind stateMachineKind = method.GetStateMachineKind();
            // Synchronous methods and plain iterators are neither kind, so they are skipped.
            if ( stateMachineKind != StateMachineKind.Async && stateMachineKind != StateMachineKind.AsyncIterator )
            {
                return false;
            }

            return true;
        }

        public override void ValidateCode( object target )
        {
            MethodInfo method = (MethodInfo) target;

            if ( method.IsDefined( typeof( ExplicitlySynchronizedAttribute ) ) )
            {
                // The only format argument is the attribute name; the method is identified by
                // being the message location.
                Message.Write( method, SeverityType.Error, "MY021", "{0} is not supported on Actor. See #28260.", nameof(ExplicitlySynchronizedAttribute) );
            }
        }
    }
}
