using System;
using PostSharp.Aspects.Internals;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Custom attribute that marks a method as a handler of method invocations.
    /// </summary>
    [RequiresMethodInterceptionHandlerAnalysis]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public sealed class OnMethodInvocationHandler : Advice
    {
        public OnMethodInvocationHandler() { }
    }
}
