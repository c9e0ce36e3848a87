using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents a disposable object with a property indicating whether this object is disposed.
    /// </summary>
    public interface IDisposableEx : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the current object is disposed.
        /// </summary>
        bool IsDisposed { get; }
    }
}
