/*
 * Serializable snapshot of a pipe stream's handle, peer type, access mode and client flag.
 * PipeStream.GetState produces it, and the PipeStream state constructor wraps that same handle
 * again.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    public class PipeStreamState
    {
        public PipeStreamState(IntPtr handle, PipeStreamMode peerType, FileAccess mode, bool hasClient)
        {
            Handle = handle;
            PeerType = peerType;
            Mode = mode;
            HasClient = hasClient;
        }

        public IntPtr Handle { get; private set; }

        public PipeStreamMode PeerType { get; private set; }

        public FileAccess Mode { get; private set; }

        public bool HasClient { get; private set; }
    }
}
