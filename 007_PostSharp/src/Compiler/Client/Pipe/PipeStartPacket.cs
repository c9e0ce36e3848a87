/*
 * Carries a working directory and an argument list as a Start packet. The argument count is
 * written before the strings, with -1 standing for a null array, so ReadContent can tell a null
 * array apart from an empty one.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeStartPacket : PipePacket
    {
        public PipeStartPacket() : base(PipePacketKind.Start)
        {
        }

        public PipeStartPacket( string workingDirectory, string[] arguments ) : base(PipePacketKind.Start)
        {
            // A null or empty working directory is refused here. The parameterless constructor,
            // used when reading, leaves the directory for ReadContent to fill.
            if (string.IsNullOrEmpty(workingDirectory))
            {
                throw new NullReferenceException(nameof(workingDirectory));
            }

            this.WorkingDirectory = workingDirectory;
            this.Arguments = arguments;
        }

        public string WorkingDirectory { get; private set; }
        public string[] Arguments { get; private set; }


        protected override void ReadContent( BinaryReader reader )
        {
            this.WorkingDirectory = reader.ReadString();
            var numberOfArguments = reader.ReadInt32();
            // Any negative count reads back as a null array. For example, a count of 2 reads two
            // strings, and 0 yields an empty array.
            if (numberOfArguments >= 0)
            {
                this.Arguments = new string[numberOfArguments];
                for (int i = 0; i < numberOfArguments; i++)
                {
                    this.Arguments[i] = reader.ReadString();
                }
            }
            else
            {
                this.Arguments = null;
            }
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            writer.Write( this.WorkingDirectory );
            if (this.Arguments == null)
            {
                writer.Write( -1 );
            }
            else
            {
                writer.Write( this.Arguments.Length );
                for (var i = 0; i < this.Arguments.Length; i++)
                {
                    // Each argument is written with BinaryWriter's length prefix, so spaces or
                    // quotes inside an argument pass through unchanged.
                    writer.Write( Arguments[i] );
                }
            }
        }
    }
}
