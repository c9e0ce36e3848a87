/*
 * Runs the compiler program for one pipe request and sends each message it prints back to the
 * client as a PipeMessagePacket instead of to a console. Usage, logo and pause output are
 * suppressed.
 */
namespace PostSharp.Hosting.NetFramework
{
    using PostSharp.Compiler.Client;
    using PostSharp.Compiler.Client.Pipe;
    using PostSharp.Extensibility;
    using PostSharp.Sdk;

    internal sealed class PipeServerProgram : Program
    {
        /// <summary>
        /// Set after a write fails. The PrintMessage overload taking a Message then stops sending.
        /// </summary>
        private bool pipeBroken;
        private readonly PipeEndpoint pipe;

        public PipeServerProgram( string workingDirectory, string[] arguments, PipeEndpoint pipe )
            : base( arguments )
        {
            // Assigned before the PrintMessage call below, because that call writes through this
            // pipe.
            this.pipe = pipe;
            this.WorkingDirectory = workingDirectory;

            this.PrintMessage( SeverityType.Debug, null, "Executing " + ApplicationInfo.BannerName );
        }


        protected override void PrintUsage()
        {
            // Do nothing.
        }

        protected override void PrintLogo()
        {
            // Do nothing.
        }

        /// <summary>
        /// A PipeException marks the pipe as broken instead of propagating, so a disconnected
        /// client does not stop the program. Other exceptions pass through.
        /// </summary>
        private void SendMessage( PipeMessagePacket packet )
        {
            try
            {
                this.pipe.WritePacket( packet );
            }
            catch (PipeException)
            {
                this.pipeBroken = true;
            }
        }

        protected override void PrintMessage( Message message, string relativeFilePath )
        {
            // Skipped when no client is connected or an earlier write already failed.
            if (this.pipe.HasClient && !this.pipeBroken)
            {
                SeverityType severity = message.Severity;
                string messageId = message.MessageId;
                string messageText = message.MessageText;
                string helpLink = message.HelpLink;
                string source = message.Source;
                string relativeFilePath1 = relativeFilePath;
                int startLine = message.Location.StartLine;
                int startColumn = message.Location.StartColumn;
                int endLine = message.Location.EndLine;
                int endColumn = message.Location.EndColumn;
                // The inner exception's full text, including its stack trace, goes in the packet's
                // stack trace slot. It is null when there is no inner exception.
                string stackTrace = null;
                if (message.InnerException != null)
                {
                    stackTrace = message.InnerException.ToString();
                }

                PipeMessagePacket packet =
                    new PipeMessagePacket(
                        new ClientMessage( severity, messageId, messageText, helpLink, source,
                            relativeFilePath1, startLine, startColumn, endLine, endColumn, stackTrace ) );

                this.SendMessage( packet );
            }


        }

        protected override void Pause()
        {
            // Do nothing.
        }

        protected override void PrintMessage( SeverityType severity, string messageId, string message )
        {
            // This overload sends no location, message id or help link, only the severity and the
            // text.
            PipeMessagePacket packet =
                new PipeMessagePacket(
                    new ClientMessage( severity, null, message, null, null, null, 0, 0, 0, 0, null ) );

            this.SendMessage( packet );
        }
    }
}
