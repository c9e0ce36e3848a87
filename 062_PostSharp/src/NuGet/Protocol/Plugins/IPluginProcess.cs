/*
 * Abstracts a disposable process whose output lines are raised through LineRead and whose exit
 * raises Exited, with nullable ExitCode and Id.
 */
using System;

namespace NuGet.Protocol.Plugins
{
    public interface IPluginProcess : IDisposable
    {
        event EventHandler<LineReadEventArgs> LineRead;
        event EventHandler<IPluginProcess> Exited;
        int? ExitCode { get; }
        int? Id { get; }
        void BeginReadLine();
        void CancelRead();
        void Kill();
    }
}
