/*
 * Describes a composite operation as one method call. It holds the method, its target, its
 * arguments and a name, and always reports the Method kind. An instance can serve as a composite
 * operation's descriptor.
 */
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Descriptor of a composite operation that can be attached when using the <see cref="RecordingScopeAttribute"/>
    /// aspect.
    /// </summary>
    public sealed class MethodExecutionOperationDescriptor : IOperationDescriptor
    {
        public IList<object> Arguments { get; private set; }

        public object Target { get; private set; }

        public MethodInfo Method { get; private set; }

        /// <summary>
        /// Every value is stored as given, with no copying or checks.
        /// </summary>
        internal MethodExecutionOperationDescriptor( MethodInfo method, object target, Arguments arguments, string methodName )
        {
            this.Arguments = arguments;
            this.Target = target;
            this.Method = method;
            this.MethodName = methodName;
        }

        public string MethodName { get; private set; }

        public OperationKind OperationKind => OperationKind.Method;
    }
}
