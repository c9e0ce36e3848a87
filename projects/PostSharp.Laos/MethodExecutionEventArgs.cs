using System;
using System.Diagnostics;
using System.Reflection;
using PostSharp.Aspects;

namespace PostSharp.Laos
{
    /// <summary>
    /// Arguments of the 1.x boundary and exception advices, made from the <see cref="MethodExecutionArgs"/> of the
    /// current API (<see cref="Convert"/>); what the advice changes is copied back (<see cref="ConvertBack"/>).
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class MethodExecutionEventArgs : LaosEventArgs
    {
        private readonly Arguments arguments;

        private MethodExecutionEventArgs( MethodBase method, object instance, Arguments arguments )
        {
            this.Method = method;
            this.Instance = instance;
            this.arguments = arguments;
        }

        public MethodBase Method { get; }

        public object Instance { get; set; }

        public object ReturnValue { get; set; }

        public Exception Exception { get; set; }

        public FlowBehavior FlowBehavior { get; set; }

        public object MethodExecutionTag { get; set; }

        /// <summary>
        /// Gets a copy of the arguments of the call, or <c>null</c> when the method has none.
        /// </summary>
        public object[] GetReadOnlyArgumentArray() => this.arguments?.ToArray();

        /// <summary>
        /// Gets the 1.x arguments of <paramref name="args"/>.
        /// </summary>
        public static MethodExecutionEventArgs Convert( MethodExecutionArgs args )
        {
            return new MethodExecutionEventArgs( args.Method, args.Instance, args.Arguments )
                   {
                       ReturnValue = args.ReturnValue,
                       Exception = args.Exception,
                       FlowBehavior = args.FlowBehavior,
                       MethodExecutionTag = args.MethodExecutionTag
                   };
        }

        /// <summary>
        /// Copies onto <paramref name="args"/> what the 1.x advice may have changed.
        /// </summary>
        public static void ConvertBack( MethodExecutionEventArgs eventArgs, MethodExecutionArgs args )
        {
            args.Instance = eventArgs.Instance;
            args.ReturnValue = eventArgs.ReturnValue;
            args.Exception = eventArgs.Exception;
            args.FlowBehavior = eventArgs.FlowBehavior;
            args.MethodExecutionTag = eventArgs.MethodExecutionTag;
        }
    }

    /// <summary>
    /// Arguments of the 1.x <c>OnInvocation</c> advice, over the <see cref="MethodInterceptionArgs"/> of the current
    /// API.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class MethodInvocationEventArgs : LaosEventArgs
    {
        private readonly MethodInterceptionArgs args;

        public MethodInvocationEventArgs( MethodInterceptionArgs args )
        {
            this.args = args ?? throw new ArgumentNullException( nameof(args) );
        }

        public MethodBase Method => this.args.Method;

        public object Instance => this.args.Instance;

        public object ReturnValue
        {
            get => this.args.ReturnValue;
            set => this.args.ReturnValue = value;
        }

        public object[] GetArgumentArray() => this.args.Arguments?.ToArray();

        /// <summary>
        /// Calls the intercepted method with the current arguments and sets <see cref="ReturnValue"/>.
        /// </summary>
        public void Proceed() => this.args.Proceed();
    }
}
