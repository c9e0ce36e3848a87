/*
 * Method-level aspect that passes each exception thrown by the woven method to
 * ExceptionHandler.OnException.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;

namespace PostSharp.Settings
{
    [Serializable]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.DataBinding)]
    [AttributeUsage(AttributeTargets.Method)]
    [OnExceptionAspectConfiguration(SerializerType = typeof(PostSharp.Aspects.Serialization.MsilAspectSerializer))]
    [LinesOfCodeAvoided(2)]
    public sealed class ExceptionHandlerAttribute : OnExceptionAspect
    {
        public override void OnException(MethodExecutionArgs eventArgs)
        {
            // FlowBehavior.Continue makes the method return without rethrowing. Only a
            // cancellation, where OnException returns true, keeps the default rethrow.
            if (!ExceptionHandler.OnException(eventArgs.Exception))
                eventArgs.FlowBehavior = FlowBehavior.Continue;
        }
    }
}
