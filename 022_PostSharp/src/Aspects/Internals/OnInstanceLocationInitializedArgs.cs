/*
 * Supplies read-only arguments for a location initialization callback. The constructor passes the
 * instance to the base class with a null second argument and keeps the backing field value, which
 * the Value getter returns unchanged. The Value setter, Binding and every proceed, get, set and
 * execute member throw NotSupportedException, so callers can read the value but cannot change or
 * forward the access.
 */
using System;
using System.Diagnostics;
using PostSharp.Constraints;
using PostSharp.Extensibility;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Undocumented interal class: do not use!
    /// </summary>
    [DebuggerStepThrough]
    [Internal]
    [DebuggerNonUserCode]
    public sealed class OnInstanceLocationInitializedArgs : LocationInterceptionArgs
    {
        /// <summary>
        /// Set once in the constructor and never reassigned, so the Value getter always returns
        /// this value.
        /// </summary>
        private readonly object backingFieldValue;

        private const string NOT_IN_ON_INITIALIZED =
            "OnInstanceLocationInitialized only supports Value, Instance, Location, LocationName, and LocationFullName.";

        public OnInstanceLocationInitializedArgs(object instance, object backingFieldValue) : base(instance, null)
        {
            this.backingFieldValue = backingFieldValue;
        }

        // Binding

        public override ILocationBinding Binding
        {
            get { throw new NotSupportedException(NOT_IN_ON_INITIALIZED); }
        }

        // Value

        public override object Value
        {
            get { return this.backingFieldValue; }
            // Writes get their own message instead of the shared one, since reading Value is still
            // allowed.
            set { throw new NotSupportedException("You cannot change the Value in OnInstanceLocationInitialized."); }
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

        public override void SetNewValue(object value)
        {
            ThrowNotSupportedException();
        }


        public override void Execute<TPayload>(ILocationInterceptionArgsAction<TPayload> action, ref TPayload payload)
        {
            ThrowNotSupportedException();
        }


        /// <summary>
        /// Declared as returning object so that GetCurrentValue can return its result, but it
        /// always throws and never returns.
        /// </summary>
        private static object ThrowNotSupportedException()
        {
            throw new NotSupportedException(NOT_IN_ON_INITIALIZED);
        }
    }
}
