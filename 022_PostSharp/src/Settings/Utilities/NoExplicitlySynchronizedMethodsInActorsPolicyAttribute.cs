/*
 * Reports error MY021 when an async or async-iterator instance method of an actor type is marked
 * with ExplicitlySynchronizedAttribute. ValidateConstraint narrows the targets to methods of
 * non-interface types marked ActorAttribute that have one of those two state-machine kinds.
 * ValidateCode then only checks for the attribute on the method itself.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using System;
using System.Reflection;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    [AttributeUsage(AttributeTargets.Assembly)]
    [MulticastAttributeUsage(MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Instance)]
    public sealed class NoExplicitlySynchronizedMethodsInActorsPolicyAttribute : ScalarConstraint
    {
        public override bool ValidateConstraint(object target)
        {
            var method = (MethodInfo)target;
            var type = method.DeclaringType;
            if (type.IsInterface)
            {
                // Interfaces don't matter.
                return false;
            }
            if (!type.IsDefined(typeof(ActorAttribute)))
            {
                // Only actors are relevant here.
                return false;
            }
            // The state-machine kind decides relevance, so a synchronous method of an actor is
            // never checked.
            var stateMachineKind = method.GetStateMachineKind();
            if (stateMachineKind != StateMachineKind.Async &&
                stateMachineKind != StateMachineKind.AsyncIterator)
            {
                // Only async methods can be explicitly synchronized.
                return false;
            }
            return true;
        }

        public override void ValidateCode(object target)
        {
            var method = (MethodInfo)target;
            if (method.IsDefined(typeof(ExplicitlySynchronizedAttribute)))
            {
                // The {0} placeholder is filled with nameof, so the message follows the attribute
                // class's name if it is renamed.
                Message.Write(method, SeverityType.Error, "MY021", @"{0} is not supported on Actor. See #28260.",
                    nameof(ExplicitlySynchronizedAttribute));
            }
        }
    }
}
