/*
 * Pipe packet of kind Start carrying the working directory and the argument list for one
 * compilation. The list is written as a count followed by the strings, and a count of -1 stands
 * for a null list.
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

        public PipeStartPacket(string workingDirectory, string[] arguments) : base(PipePacketKind.Start)
        {
            // An empty directory is rejected as well as null, and both throw
            // NullReferenceException.
            if (string.IsNullOrEmpty(workingDirectory))
            {
                throw new NullReferenceException("workingDirectory");
            }

            this.WorkingDirectory = workingDirectory;
            this.Arguments = arguments;
        }

        public string WorkingDirectory { get; private set; }
        public string[] Arguments { get; private set; }

        protected override void ReadContent(BinaryReader reader)
        {
            this.WorkingDirectory = reader.ReadString();
            // A negative count restores a null array and a zero count gives an empty array, so
            // null and empty lists survive the round trip as different values.
            int arguments = reader.ReadInt32();
            if (arguments >= 0)
            {
                this.Arguments = new string[arguments];
                for (int i = 0; i < arguments; i++)
                    this.Arguments[i] = reader.ReadString();
            }
            else
            {
                this.Arguments = null;
            }
        }

        protected override void WriteContent(BinaryWriter writer)
        {
            writer.Write(this.WorkingDirectory);
            if (this.Arguments != null)
            {
                writer.Write(this.Arguments.Length);
                for (int i = 0; i < this.Arguments.Length; i++)
                    writer.Write(this.Arguments[i]);
            }
            else
            {
                // -1 marks a null argument array, which ReadContent turns back into null.
                writer.Write(-1);
            }
        }
    }
}
