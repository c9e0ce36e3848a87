using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

#pragma warning disable 1591

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Base class for proxies to interface types.
    /// </summary>
    /// <typeparam name="T">Interface type implemented by the remote object.</typeparam>
    public class RemotingAccessor<T> : IRemotingAccessor, IDisposable
        where T : class
    {
        /// <summary>
        /// Cached at construction so GetHashCode never makes a call through the proxy; it still
        /// throws once the accessor is disposed.
        /// </summary>
        readonly int hashCode;
        readonly Guid guid;
        readonly bool ownsRemoteObject;
        T remoteObject;

        // Due to an issue in .NET remoting, we must keep an instance 
        // of the sponsor. If not, the sponsor has to be recreated at every marshalling and this operation might be very slow occassionally.
        // The workaround is to keep the sponsor accessible as a member of a static class.
        static readonly ClientSponsor sponsor = new ClientSponsor(TimeSpan.FromMinutes(60));

        /// <summary>
        /// Initializes a new instance of the <see cref="RemotingAccessor{T}"/>.
        /// </summary>
        /// <param name="remoteObject">A remote object.</param>
        /// <param name="ownsRemoteObject">True if the RemoteAccessor should call Dispose()
        /// when the accessor is itself disposed.</param>
        public RemotingAccessor( T remoteObject, bool ownsRemoteObject )
        {
            // The cast comes before the null test, but the null test runs first, so a null
            // argument gives ArgumentNullException rather than the MarshalByRefObject error.
            MarshalByRefObject remoteObj = remoteObject as MarshalByRefObject;
            
            if (remoteObject == null)
                throw new ArgumentNullException("remoteObject");
            if (remoteObj == null)
                throw new ArgumentException("The object should be a MarshalByRefObject.", "remoteObject");

            this.guid = Guid.NewGuid();
            
            // Only proxies to objects in another app domain have a lease to renew. The sponsor is
            // static in a generic class, so there is one per closed type T.
            if (RemotingServices.IsObjectOutOfAppDomain(remoteObj))
            {
                sponsor.Register(remoteObj);
            }

            this.remoteObject = remoteObject;
            this.hashCode = remoteObject.GetHashCode();
            this.ownsRemoteObject = ownsRemoteObject;
        }

        public T Value
        {
            get
            {
                this.AssertNotDisposed();
                return this.remoteObject;
            }
        }

        object IRemotingAccessor.Value
        {
            get { return this.Value; }
        }

        /// <summary>
        /// Disposal is recorded only by nulling remoteObject; there is no separate flag.
        /// </summary>
        public bool IsDisposed
        {
            get { return this.remoteObject == null; }
        }

        protected void AssertNotDisposed()
        {
            if ( this.remoteObject == null )
                throw new ObjectDisposedException( this.GetType().FullName );
        }

        /// <summary>
        /// An owned remote object is disposed before its lease is unregistered. This reads Value,
        /// which throws once remoteObject is null.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( disposing && this.ownsRemoteObject )
            {
                IDisposable disposable = this.Value as IDisposable;

                if ( disposable != null )
                    disposable.Dispose();
            }

            try
            {
                // We can't keep a reference to the .NET remote object while disconnecting it. .NET remoting 
                // would trown a NullReferenceException. Anyway, we register it in the DAC, so the 
                // managed code would have to register the .NET remote object again to keep it alive.
                if ( RemotingServices.IsObjectOutOfAppDomain( this.remoteObject ) )
                    sponsor.Unregister( (MarshalByRefObject) (object) this.remoteObject );
            }
            catch ( RemotingException )
            {
            }
            catch ( InvalidOperationException )
            {
                // A strange exception that we get without understanding its meaning.
            }

        }

        /// <summary>
        /// remoteObject is nulled only after Dispose(true), because Dispose(bool) reads Value. The
        /// null test makes a second call a no-op.
        /// </summary>
        public void Dispose()
        {
            if ( this.remoteObject != null )
            {
                this.Dispose( true );
                this.remoteObject = null;
                GC.SuppressFinalize( this );
            }
        }

        ~RemotingAccessor()
        {
            this.Dispose( false );
        }


        public override int GetHashCode()
        {
            this.AssertNotDisposed();
            return this.hashCode;
        }

        /// <summary>
        /// Forwards to the remote object, so this is a remoting call when it lives in another app
        /// domain.
        /// </summary>
        public override string ToString()
        {
            this.AssertNotDisposed();
            return this.Value.ToString();
        }
    }
}
