using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    /// <summary>
    /// Represents an incoming or outgoing correlation request.
    /// </summary>
    public readonly struct CorrelationRequest
    {
        /// <summary>
        /// The request object, whose type depends on the adapter <see cref="Adapter"/>.
        /// </summary>
        public object Request { get; }

        internal ICorrelationRequestAdapter Adapter { get; }

        public CorrelationRequest(object request, ICorrelationRequestAdapter adapter)
        {
            this.Request = request;
            this.Adapter = adapter;
        }

        /// <summary>
        /// Tries to get the collection of values corresponding to the given header name.
        /// </summary>
        public bool TryGetHeader(string name, out IEnumerable<string> values)
        {
            return this.Adapter.TryGetHeader(this.Request, name, out values);
        }

        /// <summary>
        /// Adds a value to the collection of values of the given header.
        /// </summary>
        public void AddHeader(string name, string value)
        {
            this.Adapter.AddHeader(this.Request, name, value);
        }

        /// <summary>
        /// Removes all the values of the given header.
        /// </summary>
        public void RemoveHeader(string name)
        {
            this.Adapter.RemoveHeader(this.Request, name);
        }

        /// <summary>
        /// Gets the request direction.
        /// </summary>
        public CorrelationRequestDirection Direction
        {
            get => this.Adapter.Direction;
        }

        /// <summary>
        /// Gets the remote host (host name, user name, process name, etc).
        /// </summary>
        public string RemoteHost
        {
            get => this.Adapter.GetRemoteHost(this.Request);
        }

        /// <summary>
        /// Gets the network port (IP, TCP port, process ID, etc).
        /// </summary>
        public int RemotePort
        {
            get => this.Adapter.GetRemotePort(this.Request);
        }
    }
}
