/*
 * Counts references to an object and raises an event whenever its "has any reference" state
 * changes. The count is updated atomically with Interlocked. Moving from zero to one reference
 * raises the event. Dropping back to zero calls OnObjectReleased and then raises the event, unless
 * the release was marked to prevent collection.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading;

namespace PostSharp.Sdk.Buffers
{
    public class ReferenceCounter : IReferenceCounter
    {
        /// <summary>
        /// Set by Invalidate and cleared by Recycle, and checked by AssertValid.
        /// </summary>
        private bool invalid;
        private event EventHandler HasReferenceChangedInternal;
        private int count;

        protected int ReferenceCount
        {
            get { return this.count; }
        }

        protected void Invalidate()
        {
            this.invalid = true;
        }

        protected void Recycle()
        {
            this.invalid = false;
        }

        private void AssertValid()
        {
            if (this.invalid) throw new InvalidOperationException();
        }

        public void AddReference(ReferenceOrigin origin)
        {

            // Only the step from zero to one raises the event. For example, three AddReference
            // calls raise it once.
            if (Interlocked.Increment(ref this.count) == 1)
            {
                this.OnHasReferenceChanged(EventArgs.Empty);
            }


        }

        public void UndoAddReference(ReferenceOrigin origin)
        {
            // Counts down without the release step. One AddReference followed by UndoAddReference
            // leaves the count at zero, does not call OnObjectReleased and does not raise the
            // event.
            Release(origin, true);
        }

        public void Release(ReferenceOrigin origin)
        {
            this.Release(origin, false);
        }

        public bool HasReference
        {
            get { return this.count > 0; }
        }

        public event EventHandler HasReferenceChanged
        {
            add
            {
                this.HasReferenceChangedInternal += value;
            }
            remove
            {
                this.HasReferenceChangedInternal -= value;
            }
        }

        private void OnHasReferenceChanged(EventArgs e)
        {
            // The handler is copied into a local first, so the null check and the call use the
            // same delegate.
            EventHandler handler = this.HasReferenceChangedInternal;
            if (handler != null)
                handler(this, e);
        }

        public void Release(ReferenceOrigin origin, bool preventCollection)
        {
            // The release step runs only when the count reaches exactly zero and preventCollection
            // is false.
            if (Interlocked.Decrement(ref this.count) == 0 && !preventCollection)
            {
                // Subclasses react first, for example a pooled buffer returning itself to its
                // pool, and listeners are told afterwards.
                this.OnObjectReleased();
                this.OnHasReferenceChanged(EventArgs.Empty);
            }
        }

        protected virtual void OnObjectReleased()
        {

        }

        public void PrintDiagnostics(IndentedTextWriter writer)
        {
            writer.WriteLine("References: {0} ", count);
        }

        public override string ToString()
        {
            return string.Format("{0} Count={1}", this.GetType().Name, this.count);
        }
    }
}
