/*
 * Runs a PostSharp Program inside a worker's AppDomain and sends its messages to the connected
 * client as message packets instead of printing them. Logo, usage and pause are turned off. Once a
 * write throws a PipeException, pipeBroken stops further structured messages from being sent.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Compiler.Client;
using PostSharp.Sdk.SolutionParser;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Specialization of the <see cref="Program"/> class used when a PostSharp action is executed from a 
    /// PostSharp pipe server.
    /// </summary>
    internal sealed class PipeServerProgram : Program
    {
        /// <summary>
        /// Set on the first failed write; from then on PrintMessage(Message) sends nothing.
        /// </summary>
        private bool pipeBroken;

        private readonly PipeEndpoint pipe;

        /// <summary>
        /// Initializes a new instance of the <see cref="PipeServerProgram"/> class.
        /// </summary>
        /// <param name="arguments">Command line.</param>
        /// <param name="workingDirectory"></param>
        /// <param name="pipe"></param>
        public PipeServerProgram(string workingDirectory, string[] arguments, PipeEndpoint pipe)
            : base(arguments)
        {
            // Assigned before the banner below, because the overridden PrintMessage writes through
            // this pipe.
            this.pipe = pipe;
            // The worker has already placed this program in an AppDomain of its own.
            this.CreateAppDomain = false;
            this.WorkingDirectory = workingDirectory;

            // Print a banner so it is visible by the output window as well.
            PrintMessage( SeverityType.Info, null, "Executing " + PostSharp.Sdk.ApplicationInfo.BannerName);

        }

        protected override void PrintUsage()
        {

        }

        protected override void PrintLogo()
        {

        }

        private void SendMessage( PipeMessagePacket packet )
        {
            try
            {
                this.pipe.WritePacket( packet );
            }
            catch ( PipeException )
            {
                // Swallowed; the flag records the failure, and later structured messages are
                // skipped.
                this.pipeBroken = true;
            }
        }

        protected override void PrintMessage(Message message)
        {
            // Nothing is sent when no client is attached or a write has already failed.
            if (this.pipe.HasClient && !this.pipeBroken)
            {
                SeverityType severity = message.Severity;
                string messageId = message.MessageId;
                string messageText = message.MessageText;
                string helpLink = message.HelpLink;
                string source = message.Source;
                string locationFile = message.Location.File;
                int locationStartLine = message.Location.StartLine;
                int locationStartColumn = message.Location.StartColumn;
                int locationEndLine = message.Location.EndLine;
                int locationEndColumn = message.Location.EndColumn;
                string innerErrorsString;
                // The inner exception travels as its ToString text, so the client receives a
                // string rather than an exception object.
                if (message.InnerException != null)
                {
                    innerErrorsString = message.InnerException.ToString();
                }
                else
                {
                    innerErrorsString = null;
                }
                PipeMessagePacket p = new PipeMessagePacket( new ClientMessage( severity, messageId, messageText, helpLink,
                                                       source, locationFile, locationStartLine, locationStartColumn,
                                                       locationEndLine, locationEndColumn, innerErrorsString) );
                SendMessage( p );
            }
        }

        protected override void Pause()
        {
        }

        protected override void PrintMessage( SeverityType severity, string messageId, string message )
        {
                // This overload carries only severity and text, with empty location fields, and
                // does not check pipeBroken or HasClient; a write failure still ends in
                // SendMessage's catch.
                PipeMessagePacket p = new PipeMessagePacket( new ClientMessage( severity, null, message, null,
                                                       null, null, 0, 0, 0, 0, null ) );
                SendMessage( p );
        }
    }
}
