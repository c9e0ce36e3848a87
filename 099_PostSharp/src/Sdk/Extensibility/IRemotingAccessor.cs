using System;

namespace PostSharp.Sdk.Extensibility
{
    public interface IRemotingAccessor : IDisposable
    {
        object Value { get; }

        /// <summary>
        /// Gets a value indicating whether the proxy has been disposed.
        /// </summary>
        bool IsDisposed { get; }
    }
}
