/*
 * Identifies a primary constructor through its kind GUID alone; Serialize writes nothing, so the
 * blob is empty.
 */
using PostSharp.Sdk.Buffers;
using System;


namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbPrimaryConstructorInformation : PortablePdbCustomDebuggingInformation
    {
        public override Guid Guid => PortablePdbCustomDebugInformationKind.PrimaryConstructorInformationBlob;

        public override void Serialize( BufferWriter writer )
        {
          
        }
    }
}
