using System;
using System.Diagnostics;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Base of the binding classes that the weaver generates for intercepted fields and properties: reads and writes
    /// the underlying location.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class LocationBinding<T> : ILocationBinding<T>
    {
        // The weaver overrides the handlers of the accessors that the location has (a property may have no setter).
        public virtual T GetValue( ref object instance, Arguments index, object aspectArgs ) => throw new NotSupportedException();

        public virtual void SetValue( ref object instance, Arguments index, T value, object aspectArgs ) => throw new NotSupportedException();

        public virtual LocationInfo LocationInfo => null;

        public virtual DeclarationIdentifier DeclarationIdentifier => default;

        public Type LocationType => typeof(T);

        T ILocationBinding<T>.GetValue( ref object instance, Arguments index ) => this.GetValue( ref instance, index, null );

        void ILocationBinding<T>.SetValue( ref object instance, Arguments index, T value ) => this.SetValue( ref instance, index, value, null );

        object ILocationBinding.GetValue( ref object instance, Arguments index ) => this.GetValue( ref instance, index, null );

        void ILocationBinding.SetValue( ref object instance, Arguments index, object value ) => this.SetValue( ref instance, index, (T) value, null );

        public void Execute<TPayload>( ILocationBindingAction<TPayload> action, ref TPayload payload )
        {
            action.Execute( this, ref payload );
        }
    }
}
