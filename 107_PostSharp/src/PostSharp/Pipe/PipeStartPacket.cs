/*
 * A start packet carrying a working directory and an argument list. The argument count is written
 * as -1 for a null list, so a null list and an empty array stay distinct after a round trip. The
 * full constructor refuses a null or empty working directory, and the parameterless one lets
 * PipePacket.Read fill the fields.
 */
using System;
using System.IO;

namespace PostSharp.Pipe
{
    public sealed class PipeStartPacket : PipePacket
    {
        public PipeStartPacket() : base( PipePacketKind.Start ) { }

        public PipeStartPacket( string workingDirectory, string[] arguments )
            : base( PipePacketKind.Start )
        {
            if ( string.IsNullOrEmpty( workingDirectory ) )
            {
                throw new NullReferenceException( "workingDirectory" );
            }
            this.WorkingDirectory = workingDirectory;

            this.Arguments = arguments;
        }

        public string WorkingDirectory { get; private set; }

        public string[] Arguments { get; private set; }

        protected override void ReadContent( BinaryReader reader )
        {
            this.WorkingDirectory = reader.ReadString();

            int argumentCount = reader.ReadInt32();
            // Any negative count is read back as a null list, not only -1.
            if ( argumentCount >= 0 )
            {
                this.Arguments = new string[argumentCount];
                for ( int i = 0; i < argumentCount; i++ )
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
            if ( this.Arguments == null )
            {
                // The -1 marker stands for a null list, while an empty array writes 0.
                writer.Write(-1);
            }
            else
            {
                writer.Write(this.Arguments.Length );

                for ( int i = 0; i < this.Arguments.Length; i++ )
                {
                        // A null element makes BinaryWriter throw, so every argument must be
                        // non-null.
                        writer.Write( this.Arguments[i] );
                }
            }
        }
    }
}
