using PostSharp.Constraints;
using System;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Arguments of the <see cref="ILocationInitializationAspect.OnInstanceLocationInitialized"/> method.
    /// </summary>
    [DebuggerStepThrough, DebuggerNonUserCode, Internal]
    public sealed class OnInstanceLocationInitializedArgs : LocationInterceptionArgs
    {
        private const string NOT_IN_ON_INITIALIZED = "OnInstanceLocationInitialized only supports Value, Instance, Location, LocationName, and LocationFullName.";
        private readonly object backingFieldValue;

        /// <summary>
        /// Initializes a new <see cref="OnInstanceLocationInitializedArgs"/>.
        /// </summary>
        public OnInstanceLocationInitializedArgs( object instance, object backingFieldValue )
            : base( instance, null )
        {
            this.backingFieldValue = backingFieldValue;
        }

        /// <summary>
        /// Not supported in <see cref="ILocationInitializationAspect.OnInstanceLocationInitialized"/>; always throws <see cref="NotSupportedException"/>.
        /// </summary>
        public override ILocationBinding Binding
        {
            get
            {
                throw new NotSupportedException( NOT_IN_ON_INITIALIZED );
            }
        }

        /// <summary>
        /// In the <see cref="ILocationInitializationAspect.OnInstanceLocationInitialized"/> method, gets the value of the location before is initialization.
        /// It is not allowed to modify the initial value.
        /// </summary>
        public override object Value
        {
            get
            {
                return this.backingFieldValue;
            }
            set
            {
                throw new NotSupportedException( "You cannot change the Value in OnInstanceLocationInitialized." );
            }
        }

        public override void ProceedGetValue()
        {
            ThrowNotSupportedException();
        }

        public override void ProceedSetValue()
        {
            ThrowNotSupportedException();
        }

        public override object GetCurrentValue()
        {
            return ThrowNotSupportedException();
        }

        public override void SetNewValue( object value )
        {
            ThrowNotSupportedException();
        }

        public override void Execute<TPayload>( ILocationInterceptionArgsAction<TPayload> action, ref TPayload payload )
        {
            ThrowNotSupportedException();
        }

        private static object ThrowNotSupportedException()
        {
            throw new NotSupportedException( NOT_IN_ON_INITIALIZED );
        }
    }
}
