/*
 * Holds a numeric event-subscription cookie with the callback that cancels it, so disposing
 * unsubscribes once; a zero cookie means nothing remains to cancel.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Utils
{
    [ThreadAffine]
    [Aggregatable]
    public class EventsCookie : IDisposable
    {
        private uint eventsCookie;
        private Action<uint> unadviseAction;

        protected EventsCookie( uint eventsCookie, Action<uint> unadviseAction )
        {
            this.eventsCookie = eventsCookie;
            this.unadviseAction = unadviseAction;
        }

        /// <summary>
        /// Wraps a status-returning unsubscribe callback and discards its int result.
        /// </summary>
        protected EventsCookie( uint eventsCookie, Func<uint, int> unadviseAction )
        {
            this.eventsCookie = eventsCookie;
            this.unadviseAction = c => unadviseAction( c );
        }

        public void Dispose()
        {
            // Zero marks the cookie as released, so repeated Dispose calls do nothing.
            if ( this.eventsCookie != 0 )
            {
                try
                {
                    this.unadviseAction( this.eventsCookie );
                    this.unadviseAction = null;
                }
                catch ( ArgumentException e )
                {
                    throw new ArgumentException( string.Format( "Invalid events cookie: ${0}.", this.eventsCookie ), e );
                }
                catch ( ObjectDisposedException )
                {
                    // It is already disposed, Ok.
                }

                // Also reached after an ObjectDisposedException, so the cookie is cleared; an
                // ArgumentException leaves it set.
                this.eventsCookie = 0;
            }
        }
    }
}
