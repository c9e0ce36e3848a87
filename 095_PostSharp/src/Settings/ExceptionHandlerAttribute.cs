/*
 * Sends exceptions thrown by the marked method to ExceptionHandler.OnException and then lets the
 * method return normally instead of rethrowing. A cancellation in a method that takes a
 * CancellationToken, or a parameter exposing a CancellationToken property, is not handled here.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using System;
using System.Linq;
using System.Threading;
using PostSharp.Aspects.Internals;

namespace PostSharp.Settings
{
    [Serializable]
    [OnExceptionAspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.DataBinding)]
    [LinesOfCodeAvoided(2)]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExceptionHandlerAttribute : OnExceptionAspect
    {
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        public override void OnException(MethodExecutionArgs eventArgs)
        {
            var exception = eventArgs.Exception;

            if (exception is OperationCanceledException)
            {
                // Returning without setting FlowBehavior leaves the default, so the cancellation
                // propagates to the caller.
                if (eventArgs.Method.GetParameters().Any(p => p.ParameterType == typeof(CancellationToken) || p.ParameterType.GetProperty("CancellationToken") != null))
                {
                    // can not throw by cancellation token
                    return;
                }
            }

            ExceptionHandler.OnException(eventArgs.Exception);
            // Continue makes the method return normally, with a default return value, instead of
            // rethrowing.
            eventArgs.FlowBehavior = FlowBehavior.Continue;
        }
    }
}
