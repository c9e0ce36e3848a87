/*
 * Request that PipeClient sends after the Hello packet, holding the working directory and the
 * command-line arguments for the server.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeStartPacket : PipePacket
    {
        public PipeStartPacket()
            : base(PipePacketKind.Start)
        {
        }

        public PipeStartPacket( string workingDirectory, string[] arguments)
            : base(PipePacketKind.Start)
        {
            // Null and empty directories are both rejected with ArgumentNullException.
            if ( String.IsNullOrEmpty( workingDirectory ) )
                throw new ArgumentNullException( "workingDirectory" );

            this.WorkingDirectory = workingDirectory;
            this.Arguments = arguments;
        }

        public string WorkingDirectory { get; private set; }

        public string[] Arguments { get; private set; }

        /// <summary>
        /// Reads the directory, then an argument count; a negative count stands for a null array,
        /// and otherwise that many strings follow.
        /// </summary>
        protected override void ReadContent(BinaryReader reader)
        {
            this.WorkingDirectory = reader.ReadString();
            int argLength = reader.ReadInt32();
            if ( argLength >= 0 )
            {
                this.Arguments = new string[argLength];
                for ( int i = 0; i < argLength; i++ )
                {
                    this.Arguments[i] = reader.ReadString();
                }
            }
            else
            {
                this.Arguments = null;
            }
        }

        /// <summary>
        /// For directory D and arguments {"a", "b"}, this writes D, the integer 2, "a" and "b"; a
        /// null array writes -1 and nothing after it.
        /// </summary>
        protected override void WriteContent(BinaryWriter writer)
        {
            // The parameterless constructor leaves WorkingDirectory null, and
            // BinaryWriter.Write(string) throws on null, so only packets built with a directory or
            // read from the pipe can be written.
            writer.Write(this.WorkingDirectory);
            if ( this.Arguments == null )
            {
                writer.Write( -1 );
            }
            else
            {
                writer.Write( this.Arguments.Length );
                for ( int i = 0; i < this.Arguments.Length; i++ )
                {
                    writer.Write( this.Arguments[i] );
                }
            }
        }
    }
}
