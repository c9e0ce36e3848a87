using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PostSharp.Compiler.Client.Pipe
{
    // The pipe server's side of an endpoint; the rest of the class is in the part file.
    internal sealed partial class PipeEndpoint
    {
        /// <summary>
        /// An endpoint over a stream that is no named pipe (a client in the same process, where named pipes cannot be
        /// had: Mono on Linux). It always has its client.
        /// </summary>
        public static PipeEndpoint GetFromStream( Stream transport )
        {
            return new PipeEndpoint( transport );
        }

        private PipeEndpoint( Stream transport )
        {
            this.reader = new BinaryReader( transport );
            this.writer = new BinaryWriter( transport );
        }

        /// <summary>
        /// Checks that the process at the other end of the pipe (<paramref name="peerMode"/>: the client when called by
        /// the server) runs as the same user as this process; otherwise says why in <paramref name="error"/>.
        /// </summary>
        public bool VerifyPeerIdentity( PipeStreamMode peerMode, out string error )
        {
            int processId;
            bool hasProcessId = peerMode == PipeStreamMode.Client
                ? this.stream.TryGetClientProcessId( out processId )
                : this.stream.TryGetServerProcessId( out processId );

            if ( !hasProcessId )
            {
                error = string.Format( CultureInfo.InvariantCulture, "cannot get the process of the {0} (Win32 error {1})",
                                       peerMode.ToString().ToLowerInvariant(), Marshal.GetLastWin32Error() );
                return false;
            }

            PipePeerIdentity peer;
            try
            {
                peer = PipePeerIdentity.ForProcess( processId );
            }
            catch ( Win32Exception e )
            {
                error = string.Format( CultureInfo.InvariantCulture, "cannot get the user of process {0}: {1}", processId, e.Message );
                return false;
            }

            string ownUser = PipePeerIdentity.ForCurrentProcess().UserSid;
            if ( peer.UserSid != ownUser )
            {
                error = string.Format( CultureInfo.InvariantCulture, "process {0} runs as {1}, not as {2}", processId, peer.UserSid, ownUser );
                return false;
            }

            error = null;
            return true;
        }
    }
}
