using System;
using System.CodeDom.Compiler;
using System.Threading;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Implements a cooperative-based reference counting model.
    /// </summary>
    /// <seealso cref="IReferenceCounter"/>
    /// <seealso cref="ReferenceOrigin"/>
    public class ReferenceCounter : IReferenceCounter
    {
        private bool invalid;
        private int count;
        private EventHandler hasReferenceChangedHandler;

        /// <summary>
        /// Gets the number of references.
        /// </summary>
        protected int ReferenceCount { get { return this.count; } }

        /// <summary>
        /// Invalidates the current object.
        /// </summary>
        protected void Invalidate()
        {
            this.invalid = true;
        }


        /// <summary>
        /// Recycles a previously invalidate object.
        /// </summary>
        protected void Recycle()
        {
            this.invalid = false;
        }

        /// <summary>
        /// Determines whether the current object is in a valid state.
        /// </summary>
        private void AssertValid()
        {
            if (this.invalid)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Adds a named reference.
        /// </summary>
        /// <param name="origin">Name of the reference.</param>
        public void AddReference(ReferenceOrigin origin)
        {
            if ( Interlocked.Increment( ref this.count ) == 1 )
                this.OnHasReferenceChanged( EventArgs.Empty );
        }

        /// <summary>
        /// Undoes the last reference (without triggering collection).
        /// </summary>
        /// <param name="origin">Name of the reference.</param>
        public void UndoAddReference(ReferenceOrigin origin)
        {
            this.Release(origin, true);
        }

        /// <summary>
        /// Releases the current reference.
        /// </summary>
        /// <param name="origin">Name of the reference.</param>
        public void Release(ReferenceOrigin origin)
        {
            this.Release(origin, false);
        }

        /// <summary>
        /// Gets a value indicating whether the current object is referenced.
        /// </summary>
        /// <value><see langword="true"/> if this object has at least 1 reference; otherwise, <see langword="false"/>.</value>
        public bool HasReference { get { return this.count > 0; } }

        /// <summary>
        /// Raised when the current object gets its first reference since the initial state, or gets
        /// its last reference.
        /// </summary>
        public event EventHandler HasReferenceChanged
        {
            add
            {
                EventHandler oldDelegate, delegateFromMemory, newDelegate;

                oldDelegate = this.hasReferenceChangedHandler;

                do
                {
                    delegateFromMemory = oldDelegate;
                    newDelegate = (EventHandler) Delegate.Combine(delegateFromMemory, value);
                    oldDelegate = Interlocked.CompareExchange(ref this.hasReferenceChangedHandler, newDelegate, delegateFromMemory);
                }
                while (oldDelegate != delegateFromMemory);
            }

            remove
            {
                EventHandler oldDelegate, delegateFromMemory, newDelegate;

                oldDelegate = this.hasReferenceChangedHandler;

                do
                {
                    delegateFromMemory = oldDelegate;
                    newDelegate = (EventHandler)Delegate.Remove(delegateFromMemory, value);
                    oldDelegate = Interlocked.CompareExchange(ref this.hasReferenceChangedHandler, newDelegate, delegateFromMemory);
                }
                while (oldDelegate != delegateFromMemory);
            }
        }

        private void OnHasReferenceChanged( EventArgs e )
        {
            EventHandler eventHandler = this.hasReferenceChangedHandler;

            if ( eventHandler != null )
                eventHandler( this, e );
        }

        /// <summary>
        /// Releases the current reference with an optional explicit switch that determines whether
        /// object collection should be prevented.
        /// </summary>
        /// <param name="origin">Name of the reference.</param>
        /// <param name="preventCollection"><see langword="true"/> to prevent object collection if no further reference in the current object; otherwise, <see langword="false"/>.</param>
        public void Release(ReferenceOrigin origin, bool preventCollection)
        {
            if ( Interlocked.Decrement( ref this.count) == 0 && ! preventCollection )
            {
                OnObjectReleased();
                OnHasReferenceChanged( EventArgs.Empty );
            }
        }

        /// <summary>
        /// Called when the current object is released (the reference count is zero).
        /// </summary>
        protected virtual void OnObjectReleased()
        {

        }

        /// <summary>
        /// Prints diagnostics related to the current object including the reference count.
        /// </summary>
        /// <param name="writer">Where to ouput diagnostics.</param>
        public void PrintDiagnostics(IndentedTextWriter writer)
        {
            writer.WriteLine("References: {0} ", this.count);
        }

        #region Overrides

        /// <summary>
        /// Returns the <see cref="ToString"/> representation of the current object.
        /// </summary>
        /// <returns>The <see cref="ToString"/> of the current object</returns>
        public override string ToString()
        {
            return string.Format("{0} Count={1}", this.GetType().Name, this.count);
        } 

        #endregion
    }
}
