/*
 * Carries one read or write of a location through OnGetValue or OnSetValue, keeping the value
 * unboxed in TypedValue. Both Value properties read and write that same field. Every access to the
 * location goes through ReadLocation and WriteLocation. They pass Instance and Index to
 * TypedBinding with this object as the aspect arguments and write the instance back afterwards.
 */
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// <see cref="LocationInterceptionArgs"/> that woven code creates for a location of type <typeparamref name="T"/>:
    /// it sets <see cref="TypedBinding"/>, writes <see cref="TypedValue"/> before <c>OnSetValue</c> and reads it
    /// after <c>OnGetValue</c>.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class LocationInterceptionArgsImpl<T> : LocationInterceptionArgs, ILocationInterceptionArgs<T>
    {
        public LocationBinding<T> TypedBinding;

        public T TypedValue;

        public LocationInterceptionArgsImpl( object instance, Arguments index )
            : base( instance, index )
        {
        }

        public override ILocationBinding Binding => this.TypedBinding;

        ILocationBinding<T> ILocationInterceptionArgs<T>.Binding => this.TypedBinding;

        public override object Value
        {
            get => this.TypedValue;
            // The cast throws when the object is not a T, or when it is null and T is a
            // non-nullable value type.
            set => this.TypedValue = (T) value;
        }

        T ILocationInterceptionArgs<T>.Value
        {
            get => this.TypedValue;
            set => this.TypedValue = value;
        }

        /// <summary>
        /// Reads the location into <see cref="Value"/>.
        /// </summary>
        public override void ProceedGetValue()
        {
            // Replaces TypedValue with the stored value, so anything an advice had put in Value
            // before is lost.
            this.TypedValue = this.ReadLocation();
        }

        /// <summary>
        /// Writes <see cref="Value"/> into the location.
        /// </summary>
        public override void ProceedSetValue()
        {
            this.WriteLocation( this.TypedValue );
        }

        /// <summary>
        /// Unlike ProceedGetValue and ProceedSetValue, these read or write the location without
        /// touching TypedValue.
        /// </summary>
        public override object GetCurrentValue() => this.ReadLocation();

        public override void SetNewValue( object value ) => this.WriteLocation( (T) value );

        T ILocationInterceptionArgs<T>.GetCurrentValue() => this.ReadLocation();

        void ILocationInterceptionArgs<T>.SetNewValue( T value ) => this.WriteLocation( value );

        public override void Execute<TPayload>( ILocationInterceptionArgsAction<TPayload> action, ref TPayload payload )
        {
            action.Execute( this, ref payload );
        }

        private T ReadLocation()
        {
            // Instance is a property and can't go by ref, so it is copied to a local and copied
            // back after the binding, which may have replaced it.
            object instance = this.Instance;
            T value = this.TypedBinding.GetValue( ref instance, this.Index, this );
            this.Instance = instance;
            return value;
        }

        private void WriteLocation( T value )
        {
            object instance = this.Instance;
            this.TypedBinding.SetValue( ref instance, this.Index, value, this );
            this.Instance = instance;
        }
    }
}
