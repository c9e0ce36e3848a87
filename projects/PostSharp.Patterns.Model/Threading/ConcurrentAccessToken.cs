using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Access granted by an <see cref="IConcurrencyController"/> to the current execution context. Disposing the token
    /// gives the access back to the controller that granted it; a default token holds no access.
    /// </summary>
    public struct ConcurrentAccessToken : IDisposable
    {
        private IConcurrencyControllerStrategy controller;
        private short flags;

        /// <summary>
        /// A token that holds no access.
        /// </summary>
        public static ConcurrentAccessToken Null => default;

        internal static ConcurrentAccessToken Create( IConcurrencyControllerStrategy controller, short flags )
        {
            var token = new ConcurrentAccessToken();
            token.Initialize( controller, flags );
            return token;
        }

        internal void Initialize( IConcurrencyControllerStrategy controller, short flags )
        {
            this.controller = controller;
            this.flags = flags;
        }

        internal void Reset()
        {
            this.controller = null;
            this.flags = 0;
        }

        internal short Flags => this.flags;

        /// <summary>
        /// Releases the access held by the token. Calling it again does nothing.
        /// </summary>
        public void Dispose()
        {
            var owner = this.controller;
            if ( owner == null )
            {
                return;
            }

            this.controller = null;
            owner.Release( ref this );
            this.Reset();
        }
    }
}
