using System;
using System.Diagnostics;
using System.Threading.Tasks;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Internals
{
    // The bindings are the classes that the weaver generates into the woven type, one singleton per intercepted
    // element: they call the original method body, field or event accessor. The advice arguments below call them.

    /// <summary>
    /// Binding of an intercepted method that returns nothing.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class MethodBinding : IMethodBinding
    {
        public abstract void Invoke( ref object instance, Arguments arguments, object aspectArgs );

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            this.Invoke( ref instance, arguments, null );
            return null;
        }
    }

    /// <summary>
    /// Binding of an intercepted method that returns a value.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class MethodBinding<TReturnValue> : IMethodBinding
    {
        public abstract TReturnValue Invoke( ref object instance, Arguments arguments, object aspectArgs );

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            return this.Invoke( ref instance, arguments, null );
        }
    }

    /// <summary>
    /// Binding of an intercepted async method that returns a <see cref="Task"/>.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class AsyncMethodBinding : IAsyncMethodBinding
    {
        public abstract Task InvokeAsync( ref object instance, Arguments arguments, object aspectArgs );

        MethodBindingInvokeAwaitable IAsyncMethodBinding.InvokeAsync( ref object instance, Arguments arguments )
        {
            return new MethodBindingInvokeAwaitable( this.InvokeAsync( ref instance, arguments, null ) );
        }

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            return this.InvokeAsync( ref instance, arguments, null );
        }
    }

    /// <summary>
    /// Binding of an intercepted async method that returns a <see cref="Task{TResult}"/>.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class AsyncMethodBinding<TResult> : IAsyncMethodBinding
    {
        public abstract Task<TResult> InvokeAsync( ref object instance, Arguments arguments, object aspectArgs );

        MethodBindingInvokeAwaitable IAsyncMethodBinding.InvokeAsync( ref object instance, Arguments arguments )
        {
            return new MethodBindingInvokeAwaitable( this.InvokeAsync( ref instance, arguments, null ) );
        }

        object IMethodBinding.Invoke( ref object instance, Arguments arguments )
        {
            return this.InvokeAsync( ref instance, arguments, null );
        }
    }

    /// <summary>
    /// Binding of an intercepted location (field or property): reads and writes its underlying storage.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class LocationBinding<T> : ILocationBinding<T>
    {
        public abstract T GetValue( ref object instance, Arguments index, object aspectArgs );

        public abstract void SetValue( ref object instance, Arguments index, T value, object aspectArgs );

        public abstract LocationInfo LocationInfo { get; }

        public virtual DeclarationIdentifier DeclarationIdentifier
        {
            get { return default(DeclarationIdentifier); }
        }

        public Type LocationType
        {
            get { return typeof(T); }
        }

        T ILocationBinding<T>.GetValue( ref object instance, Arguments index )
        {
            return this.GetValue( ref instance, index, null );
        }

        void ILocationBinding<T>.SetValue( ref object instance, Arguments index, T value )
        {
            this.SetValue( ref instance, index, value, null );
        }

        object ILocationBinding.GetValue( ref object instance, Arguments index )
        {
            return this.GetValue( ref instance, index, null );
        }

        void ILocationBinding.SetValue( ref object instance, Arguments index, object value )
        {
            this.SetValue( ref instance, index, (T) value, null );
        }

        void ILocationBinding.Execute<TPayload>( ILocationBindingAction<TPayload> action, ref TPayload payload )
        {
            action.Execute( this, ref payload );
        }
    }

    /// <summary>
    /// Binding of an intercepted event: adds, removes and invokes handlers through the original accessors.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class EventBinding : IEventBinding
    {
        public abstract void AddHandler( ref object instance, Delegate handler, object aspectArgs );

        public abstract void RemoveHandler( ref object instance, Delegate handler, object aspectArgs );

        public abstract object InvokeHandler( ref object instance, Delegate handler, Arguments arguments, object aspectArgs );

        void IEventBinding.AddHandler( ref object instance, Delegate handler )
        {
            this.AddHandler( ref instance, handler, null );
        }

        void IEventBinding.RemoveHandler( ref object instance, Delegate handler )
        {
            this.RemoveHandler( ref instance, handler, null );
        }

        object IEventBinding.InvokeHandler( ref object instance, Delegate handler, Arguments arguments )
        {
            return this.InvokeHandler( ref instance, handler, arguments, null );
        }
    }
}
