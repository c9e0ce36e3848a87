using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// A helper class that exposes the state of a <see cref="PipeStream"/>, so that this state
    /// can be passed across processes.
    /// </summary>
    [Serializable]
    public class PipeStreamState
    {
        public PipeStreamState( IntPtr handle, PipeStreamMode peerType, FileAccess mode, bool hasClient )
        {
            this.Handle = handle;
            this.PeerType = peerType;
            this.Mode = mode;
            this.HasClient = hasClient;
        }

        public IntPtr Handle { get; private set; }

        public PipeStreamMode PeerType { get; private set; }

        public FileAccess Mode { get; private set; }

        public bool HasClient { get; private set; }
    }
}
