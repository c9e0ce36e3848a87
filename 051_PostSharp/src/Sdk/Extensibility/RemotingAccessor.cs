using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Represents an access point to a remoting object. Disposing this
    /// object also unregisteres the sponsor.  
    /// </summary>
    public class RemotingAccessor<T> : IRemotingAccessor, IDisposable
        where T : class
    {
        private T remoteObject;
        private readonly int hashCode;
        private readonly bool ownsRemoteObject;

        /// <summary>
        /// Initializes a new <see cref="RemotingAccessor{T}"/>.
        /// </summary>
        /// <param name="remoteObject">The remote object represented by the <see cref="RemotingAccessor{T}"/>.</param>
        /// <param name="ownsRemoteObject">If set to <b>true</b> the contained object will be disposed 
        /// when the <see cref="RemotingAccessor{T}"/> is disposed.</param> 
        public RemotingAccessor(T remoteObject, bool ownsRemoteObject)
        {
            // Both checks run before the sponsor is touched, so a rejected argument leaves no
            // lease registered.
            if (remoteObject == null)
            {
                throw new ArgumentNullException("remoteObject");
            }

            MarshalByRefObject marshalByRefObject = remoteObject as MarshalByRefObject;
            if (marshalByRefObject == null)
            {
                throw new ArgumentException("The object should be a MarshalByRefObject.", "remoteObject");
            }

            // Only a proxy to another domain has a lease to renew; a local object is never
            // registered with the sponsor.
            if (RemotingServices.IsObjectOutOfAppDomain(marshalByRefObject))
            {
                sponsor.Register(marshalByRefObject);
            }

            this.remoteObject = remoteObject;
            // Cached so that GetHashCode needs no cross-domain call.
            this.hashCode = remoteObject.GetHashCode();
            this.ownsRemoteObject = ownsRemoteObject;
        }

        object IRemotingAccessor.Value
        {
            get { return this.remoteObject; }
        }

        /// <summary>
        /// Gets the remote object. Throws an <see cref="ObjectDisposedException"/> if the current object has been disposed.
        /// </summary>
        public T Value
        {
            get
            {
                this.AssertNotDisposed();
                return this.remoteObject;
            }
        }

        /// <summary>
        /// Indicates whether the current object has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            // Dispose clears the field, so null is the only disposed marker.
            get { return this.remoteObject == null; }
        }

        /// <summary>
        /// Asserts that the object has not been disposed.
        /// </summary>
        protected void AssertNotDisposed()
        {
            if (this.remoteObject == null)
                throw new ObjectDisposedException(this.GetType().FullName);
        }

        /// <summary>
        /// Called by the <see cref="Dispose"/> method or by the finalizer.
        /// </summary>
        /// <param name="disposing">Indicates if the object is disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && this.ownsRemoteObject)
            {
                // The field is still set here, because Dispose clears it only after this call
                // returns.
                IDisposable disposable = this.Value as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            // Only these two exception types are swallowed, so that the sponsor step does not
            // throw during disposal or finalization.
            try
            {
                if (RemotingServices.IsObjectOutOfAppDomain(this.remoteObject))
                {
                    sponsor.Unregister((MarshalByRefObject)(object)this.remoteObject);
                }
            }
            catch (RemotingException)
            {
                return;
            }
            catch (InvalidOperationException)
            {
                return;
            }
        }

        /// <summary>
        /// Disposes the current object, calles its <see cref="IDisposable.Dispose"/> method if 
        /// the current object was created with the <see cref="ownsRemoteObject" /> argument set 
        /// to <b>true</b> and unregisteres the remoting sponsor.
        /// </summary>
        public void Dispose()
        {
            // The null check makes repeated calls do nothing, and a disposed object is never
            // finalized.
            if (this.remoteObject != null)
            {
                this.Dispose(true);
                this.remoteObject = null;
                GC.SuppressFinalize( this );
            }
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~RemotingAccessor()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// One sponsor is shared by all accessors. When a registered lease asks, the sponsor renews
        /// it for 60 minutes.
        /// </summary>
        private readonly static ClientSponsor sponsor = new ClientSponsor(TimeSpan.FromMinutes(60.0));

        /// <summary>
        /// Gets the hashcode of the remote object.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            this.AssertNotDisposed();
            return this.hashCode;
        }

        /// <summary>
        /// Gets the result of the remote object's <see cref="ToString"/> method. Throws an
        /// <see cref="ObjectDisposedException"/> if the current object has been disposed.
        /// </summary>
        /// <returns>A string representation of the remote object.</returns>
        public override string ToString()
        {
            this.AssertNotDisposed();
            // For a remote object this call crosses the domain boundary.
            return this.Value.ToString();
        }
    }

}
