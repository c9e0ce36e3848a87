/*
 * Two argument types for OnInvoke: the void form drops return values, and the generic form keeps
 * the result in TypedReturnValue. In both, Proceed runs TypedBinding with the stored Arguments,
 * while Invoke takes arguments from its caller. Each copies Instance into a local, passes it by
 * reference with this object as the aspect arguments, and writes it back so that a replaced
 * instance is kept.
 */
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> that woven code creates for a <c>void</c> method; it sets
    /// <see cref="TypedBinding"/> to the generated binding.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class MethodInterceptionArgsImpl : MethodInterceptionArgs
    {
        public MethodBinding TypedBinding;

        public MethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        /// <summary>
        /// With no return value, reading always gives null and any value that is set is discarded.
        /// </summary>
        public override object ReturnValue { get => null; set { } }

        public override IMethodBinding Binding => this.TypedBinding;

        public override void Proceed()
        {
            object instance = this.Instance;
            this.TypedBinding.Invoke( ref instance, this.Arguments, this );
            this.Instance = instance;
        }

        public override object Invoke( Arguments arguments )
        {
            object instance = this.Instance;
            this.TypedBinding.Invoke( ref instance, arguments, this );
            this.Instance = instance;
            // The caller always gets null here, matching the void ReturnValue.
            return null;
        }
    }

    /// <summary>
    /// <see cref="MethodInterceptionArgs"/> that woven code creates for a method returning
    /// <typeparamref name="TReturnValue"/>; woven code reads <see cref="TypedReturnValue"/> after the advice.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class MethodInterceptionArgsImpl<TReturnValue> : MethodInterceptionArgs
    {
        public MethodBinding<TReturnValue> TypedBinding;

        public TReturnValue TypedReturnValue;

        public MethodInterceptionArgsImpl( object instance, Arguments arguments )
            : base( instance, arguments )
        {
        }

        public override object ReturnValue
        {
            get => this.TypedReturnValue;
            // A value that is not a TReturnValue, or a null when TReturnValue is a non-nullable
            // value type, makes the cast throw.
            set => this.TypedReturnValue = (TReturnValue) value;
        }

        public override IMethodBinding Binding => this.TypedBinding;

        public override void Proceed()
        {
            object instance = this.Instance;
            this.TypedReturnValue = this.TypedBinding.Invoke( ref instance, this.Arguments, this );
            this.Instance = instance;
        }

        public override object Invoke( Arguments arguments )
        {
            object instance = this.Instance;
            // The result is returned without being stored, so ReturnValue still holds what Proceed
            // or the advice last set.
            TReturnValue returnValue = this.TypedBinding.Invoke( ref instance, arguments, this );
            this.Instance = instance;
            return returnValue;
        }
    }
}
