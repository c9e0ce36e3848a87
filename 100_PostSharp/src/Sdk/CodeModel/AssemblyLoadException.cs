/*
 * Represents a failure to load an assembly, and keeps the requested assembly name, a reason code,
 * a short message and an optional loading log. The main constructor builds the base exception
 * message with MakeFullMessage. That method calls MakeShortMessage to add a bracketed reason tag,
 * then adds the log between banner lines when a log is given. The ShortMessage and Log properties
 * keep the tagged text and the raw log apart from the combined message.
 */
#region Using directives

using System;
using System.Runtime.Serialization;

#endregion

namespace PostSharp.Sdk.CodeModel
{
    [Serializable]
    public class AssemblyLoadException : UserException
    {
        private PostSharp.Reflection.IAssemblyName assembly;
        private AssemblyLoadExceptionReason reason;
        private string shortMessage;
        private string log;

        /// <summary>
        /// Same as the five-argument constructor, with no inner exception.
        /// </summary>
        public AssemblyLoadException( string message, string log, AssemblyLoadExceptionReason reason, Reflection.IAssemblyName assemblyName )
            : this( message, log, reason, assemblyName, null )
        {
        }

        public AssemblyLoadException( string message, string log, AssemblyLoadExceptionReason reason, Reflection.IAssemblyName assemblyName, Exception inner )
            : base( MakeFullMessage( message, log, reason ), inner )
        {
            this.Reason = reason;
            this.Assembly = assemblyName;
            // MakeShortMessage runs again here, so ShortMessage gets the same tag as the base
            // message but never the log.
            this.ShortMessage = MakeShortMessage( message, reason );
            this.Log = log;
        }

        private static string MakeFullMessage( string message, string log, AssemblyLoadExceptionReason reason )
        {
            // For example, "Cannot resolve X" with VersionMismatch becomes "Cannot resolve X
            // [Version mismatch]".
            message = MakeShortMessage( message, reason );

            // A null or empty log leaves the message with only the reason tag.
            if ( !string.IsNullOrEmpty( log ) )
            {
                // No line break is added after the log, so the closing banner follows the log's
                // last character directly.
                message = message + Environment.NewLine + "============ PostSharp Assembly Loading Log ===================" + Environment.NewLine +
                          log + "===============================================================";
            }

            return message;
        }

        private static string MakeShortMessage( string message, AssemblyLoadExceptionReason reason )
        {
            // A reason value that no case lists leaves the message unchanged.
            switch ( reason )
            {
                case AssemblyLoadExceptionReason.CannotLoadModule:
                    message = message + " [Cannot load the module in the CLR]";
                    break;

                case AssemblyLoadExceptionReason.CultureMismatch:
                    message = message + " [Culture mismatch]";
                    break;

                case AssemblyLoadExceptionReason.MixedAssembly:
                    message = message + " [Mixed assemblies are not supported]";
                    break;

                case AssemblyLoadExceptionReason.ProcessorArchitectureMismatch:
                    message = message + " [Processor architecture mismatch]";
                    break;

                case AssemblyLoadExceptionReason.PublicKeyMismatch:
                    message = message + " [Public key mismatch]";
                    break;

                case AssemblyLoadExceptionReason.ShouldNotLoadAssembly:
                    message = message + " [The assembly was not previously loaded]";
                    break;

                case AssemblyLoadExceptionReason.VersionMismatch:
                    message = message + " [Version mismatch]";
                    break;
            }

            return message;
        }

        /// <summary>
        /// This constructor only passes info and context to the base class.
        /// </summary>
        protected AssemblyLoadException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
        }

        public Reflection.IAssemblyName Assembly
        {
            get { return this.assembly; }
            // The setter is private, so the value is assigned only in the constructor.
            private set { this.assembly = value; }
        }

        public AssemblyLoadExceptionReason Reason
        {
            get { return this.reason; }
            private set { this.reason = value; }
        }

        public string ShortMessage
        {
            get { return this.shortMessage; }
            private set { this.shortMessage = value; }
        }

        public string Log
        {
            get { return this.log; }
            private set { this.log = value; }
        }
    }
}
