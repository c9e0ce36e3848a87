using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Base of the binding classes that the weaver generates for <c>void</c> intercepted methods: <see cref="Invoke"/>
    /// calls the original body.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class MethodBinding : IMethodBinding
    {
        /// <param name="aspectArgs">The arguments object of the interception that makes the call.</param>
        public abstract void Invoke( ref object instance, Arguments arguments, object aspectArgs );

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            this.Invoke( ref instance, arguments, null );
            return null;
        }
    }

    /// <summary>
    /// Base of the binding classes that the weaver generates for intercepted methods that return a value.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class MethodBinding<TReturnValue> : IMethodBinding
    {
        public abstract TReturnValue Invoke( ref object instance, Arguments arguments, object aspectArgs );

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            return this.Invoke( ref instance, arguments, null );
        }
    }
}
