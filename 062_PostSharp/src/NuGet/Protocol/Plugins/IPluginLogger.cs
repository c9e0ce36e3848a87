/*
 * Internal disposable logger contract exposing an enabled flag, a clock value, and a method that
 * writes messages.
 */
using System;

namespace NuGet.Protocol.Plugins
{
    internal interface IPluginLogger : IDisposable
    {
        bool IsEnabled { get; }
        DateTimeOffset Now { get; }
        void Write(IPluginLogMessage message);
    }
}
