using PostSharp.Sdk.Buffers;
using System;

namespace PostSharp.Platform.PortablePdb
{
    /// <summary>
    /// Portable PDB custom debug information indicating which locals are of dynamic type.
    /// </summary>
    sealed class PortablePdbDynamicLocalsInfo : PortablePdbCustomDebuggingInformation
    {
        public PortablePdbDynamicLocalsInfo( byte[] flags )
        {
            this.Flags = flags;
        }

        public byte[] Flags { get; }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.DynamicLocalVariables;

        public override void Serialize( BufferWriter writer )
        {
            // Flags is written verbatim, so it must already be packed as the record's bit array.
            // No count precedes it.
            writer.WriteBytes( this.Flags );
        }
    }
}
