/*
 * A method-level aspect that passes exceptions thrown by its target method, including async and
 * iterator state machines, to ExceptionHandler.OnException. It is ordered before the Threading and
 * DataBinding aspect roles.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;

namespace PostSharp.HQ
{
    [Serializable]
    [LinesOfCodeAvoided(2)]
    [AttributeUsage(AttributeTargets.Method)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "Threading")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "DataBinding")]
    [OnExceptionAspectConfiguration(SerializerType = typeof (MsilAspectSerializer))]
    public sealed class ExceptionHandlerAttribute : OnExceptionAspect
    {
        public ExceptionHandlerAttribute()
        {
            this.ApplyToStateMachine = true;
        }

        public override void OnException(MethodExecutionArgs eventArgs)
        {
            // A false result swallows the exception, and the method returns normally; a true
            // result (cancellation) leaves the flow behavior unchanged.
            if (!ExceptionHandler.OnException(eventArgs.Exception))
            {
                eventArgs.FlowBehavior = FlowBehavior.Continue;
            }
        }
    }
}
