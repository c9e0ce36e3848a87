/*
 * Disposable accessor that exposes one object value and reports whether it has been disposed.
 */
#region Using Directives

using System;

#endregion

namespace PostSharp.Sdk.Extensibility
{
    public interface IRemotingAccessor : IDisposable
    {
        object Value { get; }
        bool IsDisposed { get; }
    }
}
