/*
 * Records the accessor methods that encapsulate a field, whether it is read-only, and the property
 * attached to it, and lets listeners subscribe to a Changed notification. The accessors and the
 * read-only flag are fixed at construction, while setting Property and raising Changed are left to
 * internal code in the same assembly.
 */
using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    public sealed class FieldEncapsulation
    {
        private EventHandler changed;
        private bool isReadOnly;
        private MethodDefDeclaration getMethod;
        private MethodDefDeclaration setMethod;
        private PropertyDeclaration property;

        internal FieldEncapsulation( MethodDefDeclaration getMethod, MethodDefDeclaration setMethod, bool isReadOnly )
        {
            this.GetMethod = getMethod;
            this.SetMethod = setMethod;
            this.IsReadOnly = isReadOnly;
        }

        public bool IsReadOnly
        {
            get
            {
                return this.isReadOnly;
            }

            private set
            {
                this.isReadOnly = value;
            }
        }

        public MethodDefDeclaration GetMethod
        {
            get
            {
                return this.getMethod;
            }

            private set
            {
                this.getMethod = value;
            }
        }

        public MethodDefDeclaration SetMethod
        {
            get
            {
                return this.setMethod;
            }

            private set
            {
                this.setMethod = value;
            }
        }

        /// <summary>
        /// Unlike the accessors, this may be assigned after construction by code in the same
        /// assembly.
        /// </summary>
        public PropertyDeclaration Property
        {
            get
            {
                return this.property;
            }

            internal set
            {
                this.property = value;
            }
        }

        internal void OnChanged()
        {
            if ( this.changed != null )
                this.changed( this, EventArgs.Empty );
        }

        public event EventHandler Changed
        {
            // Adds the handler without a lock: it combines it into a snapshot of the delegate list
            // and publishes the result only if the field still holds that snapshot, retrying with
            // the newer value when another thread changed it in between.
            add
            {
                EventHandler oldHandler;
                EventHandler currentHandler = this.changed;
                do
                {
                    oldHandler = currentHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine( oldHandler, value );
                    currentHandler = System.Threading.Interlocked.CompareExchange( ref this.changed, newHandler, oldHandler );
                }
                while ( currentHandler != oldHandler );
            }
            // Same compare-and-swap retry as add; removing a handler that is not subscribed leaves
            // the list unchanged.
            remove
            {
                EventHandler oldHandler;
                EventHandler currentHandler = this.changed;
                do
                {
                    oldHandler = currentHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Remove( oldHandler, value );
                    currentHandler = System.Threading.Interlocked.CompareExchange( ref this.changed, newHandler, oldHandler );
                }
                while ( currentHandler != oldHandler );
            }
        }
    }
}
