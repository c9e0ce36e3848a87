/*
 * Runs the compiler as a Program whose output goes to a pipe client. Each message becomes a
 * ClientMessage inside a PipeMessagePacket and is written to the endpoint, while usage, logo and
 * pause are suppressed.
 */
using PostSharp.Compiler.Client;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Extensibility;
using PostSharp.Sdk;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    internal sealed class PipeServerProgram : Program
    {
        /// <summary>
        /// Set when a write throws PipeException. After that, the Message overload of PrintMessage
        /// stops sending.
        /// </summary>
        private bool pipeBroken;

        private readonly PipeEndpoint pipe;

        public PipeServerProgram( string workingDirectory, string[] arguments, PipeEndpoint pipe )
            : base( arguments )
        {
            // Must be assigned before the banner below, because PrintMessage writes through this
            // field.
            this.pipe = pipe;

            // Persist the working directory so that the user can write /config PostSharp.config
            this.WorkingDirectory = workingDirectory;

            // Show the banner.
            this.PrintMessage( SeverityType.Info, null, "Executing " + ApplicationInfo.BannerName );
        }

        protected override void PrintUsage()
        {
            // Do nothing.
        }

        protected override void PrintLogo()
        {
            // Do nothing.
        }

        private void SendMessage( PipeMessagePacket packet )
        {
            try
            {
                this.pipe.WritePacket( packet );
            }
            catch ( PipeException )
            {
                // A broken pipe is recorded rather than thrown, so compilation goes on without the
                // client.
                this.pipeBroken = true;
            }
        }

        protected override void PrintMessage( Message message, string relativeFilePath )
        {
            // Sends only while the endpoint has a client and no earlier write has failed.
            if ( this.pipe.HasClient && !this.pipeBroken )
            {
                // Severity is converted by numeric value, and the file path and location span are
                // passed on so the client can point to the source.
                var packet = new PipeMessagePacket(
                    new ClientMessage(
                        (ClientMessageSeverity) message.Severity,
                        message.MessageId,
                        message.MessageText,
                        message.HelpLink,
                        message.Source,
                        relativeFilePath,
                        message.Location.StartLine,
                        message.Location.StartColumn,
                        message.Location.EndLine,
                        message.Location.EndColumn,
                        message.InnerException == null ? null : message.InnerException.ToString() ) );

                this.SendMessage( packet );
            }
        }

        protected override void Pause()
        {
        }

        protected override void PrintMessage( SeverityType severity, string messageId, string message )
        {
            // This overload sends only severity and text. It checks neither HasClient nor
            // pipeBroken, and a failed write just sets pipeBroken again.
            var packet = new PipeMessagePacket(
                new ClientMessage(
                    (ClientMessageSeverity) severity,
                    null,
                    message,
                    null,
                    null,
                    null,
                    0,
                    0,
                    0,
                    0,
                    null ) );
            this.SendMessage( packet );
        }
    }
}
