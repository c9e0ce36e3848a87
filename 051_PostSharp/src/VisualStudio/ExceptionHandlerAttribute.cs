/*
 * A PostSharp method aspect, inherited by overrides, that reports the exception through
 * ExceptionHandler.OnException. It then sets FlowBehavior.Continue, so the exception is not
 * rethrown and the method returns to its caller.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio
{
    [Serializable, OnExceptionAspectConfiguration( SerializerType = typeof(MsilAspectSerializer) )]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ExceptionHandlerAttribute : OnExceptionAspect
    {
        public override void OnException(MethodExecutionArgs eventArgs)
        {
            ExceptionHandler.OnException(eventArgs.Exception);
            eventArgs.FlowBehavior = FlowBehavior.Continue;
        }

    }
}
