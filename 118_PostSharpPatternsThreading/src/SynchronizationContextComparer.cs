namespace PostSharp.Patterns.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Compares <see cref="SynchronizationContext"/>.
    /// </summary>
    internal sealed class SynchronizationContextComparer : IEqualityComparer<SynchronizationContext>
    {
        private FieldInfo dispatcherField;

        /// <summary>
        /// Compares two <see cref="SynchronizationContext"/> and returns <c>true</c> when they
        /// represent the same context.
        /// </summary>
        /// <param name="x">The first context.</param>
        /// <param name="y">The second context.</param>
        /// <returns>The value <c>true</c> if the two context represent the same context, otherwise <c>false</c>.</returns>
        public bool Equals( SynchronizationContext x, SynchronizationContext y )
        {
            if ( ReferenceEquals( x, y ) )
            {
                // Identity (or null) comparison - we're done.
                return true;
            }

            if ( x == null || y == null || x.GetType() != y.GetType() )
            {
                // If at least one (but not all) is null, or if the runtime types are different, compare is false
                return false;
            }

            if ( x.Equals( y ) )
            {
                return true;
            }

            // Check for Dispatcher

            if ( x.GetType().FullName == "System.Windows.Threading.DispatcherSynchronizationContext" )
            {
                if ( this.dispatcherField == null )
                {
                    this.dispatcherField = x.GetType().GetField( "_dispatcher", BindingFlags.NonPublic | BindingFlags.Instance );

                    if ( this.dispatcherField == null )
                    {
                        throw new AssertionFailedException( "Cannot find field DispatcherSynchronizationContext._dispatcher." );
                    }
                }

                return this.dispatcherField.GetValue( x ) == this.dispatcherField.GetValue( y );
            }

            return false;
        }

        /// <summary>
        /// Returns a hash code for the specified synchronization context.
        /// </summary>
        /// <param name="obj">The synchronization context for which a hashcode is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns>
        public int GetHashCode( SynchronizationContext obj )
        {
            return obj.GetHashCode();
        }
    }
}
