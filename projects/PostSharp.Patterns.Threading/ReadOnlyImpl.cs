using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// State of a freezable or immutable object: readable by any thread at any time; writable until it is frozen,
    /// after which writing throws <see cref="ObjectReadOnlyException"/>.
    /// </summary>
    internal sealed class ReadOnlyImpl
    {
        private readonly object instance;
        private volatile bool isReadOnly;

        public ReadOnlyImpl( object instance )
        {
            this.instance = instance;
        }

        public bool IsReadOnly => this.isReadOnly;

        public void Freeze()
        {
            this.isReadOnly = true;
        }

        public bool CheckAccess( ObjectAccessLevel objectAccessLevel )
        {
            switch ( objectAccessLevel )
            {
                case ObjectAccessLevel.Write:
                case ObjectAccessLevel.UpgradeableRead:
                    return !this.isReadOnly;

                default:
                    return true;
            }
        }

        public void RequireAccess( ObjectAccessLevel objectAccessLevel )
        {
            if ( !this.CheckAccess( objectAccessLevel ) && ThreadingServices.AllowExceptions )
            {
                throw new ObjectReadOnlyException( string.Format( "The object {0} is frozen and cannot be modified.", this.instance ) );
            }
        }

        /// <summary>
        /// Grants the access (there is no lock to hold, so the token is empty) or throws when writing to a frozen object.
        /// </summary>
        public ConcurrentAccessToken AcquireAccess( ObjectAccessLevel objectAccessLevel )
        {
            this.RequireAccess( objectAccessLevel );
            return ConcurrentAccessToken.Null;
        }

        public ConcurrentAccessAwaiter AcquireAccessAsync( ObjectAccessLevel objectAccessLevel ) => new ConcurrentAccessAwaiter( this.AcquireAccess( objectAccessLevel ) );
    }
}
