namespace PostSharp.Sdk.Extensibility
{
    using System;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;

    /// <summary>
    /// Generic class that allows to load a <see cref="MarshalByRefObject"/> that can possibly be declared in
    /// another <see cref="AppDomain"/> and hold the remote reference. 
    /// </summary>
    /// <typeparam name="T">Type of the reference.</typeparam> 
    public class RemotingAccessor<T> : IDisposable
        where T : class
    {
        private T remoteObject;
        private readonly int hashCode;
        private readonly Guid guid;
        private readonly bool ownsRemoteObject;
        private static readonly ClientSponsor sponsor = new ClientSponsor(TimeSpan.FromMinutes(60));


        /// <summary>
        /// Initializes a new <see cref="RemotingAccessor{T}"/>.
        /// </summary>
        /// <param name="remoteObject">A reference to the remote object managed by this <see cref="RemotingAccessor{T}"/>.</param>
        public RemotingAccessor(T remoteObject, bool ownsRemoteObject)
        {
            MarshalByRefObject marshalByRefObject = remoteObject as MarshalByRefObject;

            if (remoteObject == null)
            {
                throw new ArgumentNullException("remoteObject");
            }
            else if (marshalByRefObject == null)
            {
                throw new ArgumentException("The object should be a MarshalByRefObject.", "remoteObject");
            }

            this.guid = Guid.NewGuid();

            if (RemotingServices.IsObjectOutOfAppDomain(marshalByRefObject))
            {
                sponsor.Register(marshalByRefObject);
            }

            this.remoteObject = remoteObject;
            this.hashCode = remoteObject.GetHashCode();
            this.ownsRemoteObject = ownsRemoteObject;
        }

        /// <summary>
        /// Gets the reference to the object managed by the descendant class.
        /// </summary>
        /// <returns>Reference to the object managed by the descendant class.</returns>
        public T Value
        {
            get
            {
                this.AssertNotDisposed();
                return this.remoteObject;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether this object has been disposed.
        /// </summary>
        /// <value><b>true</b> if this class has been disposed, otherwise <b>false</b>.</value>
        public bool IsDisposed
        {
            get
            {
                return this.remoteObject == null;
            }
        }

        /// <summary>
        /// Throws a <see cref="ObjectDisposedException"/> when this class has been disposed.
        /// </summary>
        protected void AssertNotDisposed()
        {
            if (this.remoteObject == null)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }

        /// <summary>
        /// Releases the current <see cref="RemotingAccessor{T}"/>.
        /// </summary>
        /// <param name="disposing">If this parameter is true, the release process
        /// is launched from the <see cref="IDisposable.Dispose"/> method. Otherwise,
        /// its is launched from the destructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && ownsRemoteObject)
            {
                IDisposable disposable = Value as IDisposable;
                if (disposable != null) disposable.Dispose();
            }

            try
            {
                if (RemotingServices.IsObjectOutOfAppDomain(this.remoteObject))
                {
                    sponsor.Unregister(this.remoteObject as MarshalByRefObject);
                }
            }
            catch (RemotingException)
            {
                // Really dirty, but this exception is thrown when there is another RemotingAccessor<T>
                // referencing the same object.
            }
            catch (InvalidOperationException)
            {
            }
        }


        /// <summary>
        /// Releases the current <see cref="RemotingAccessor{T}"/>.
        /// </summary>
        public void Dispose()
        {
            if (this.remoteObject != null)
            {
                this.Dispose(true);
                this.remoteObject = default(T);
                GC.SuppressFinalize(this);
            }
        }



        /// <summary>
        /// Destructor.
        /// </summary>
        ~RemotingAccessor()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Returns the hash code of the contained reference.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            this.AssertNotDisposed();
            return hashCode;
        }

        /// <summary>
        /// Returns the result of the ToString command on the contained object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            this.AssertNotDisposed();
            return Value.ToString();
        }
    }
}
