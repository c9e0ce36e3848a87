/*
 * Base for Portable PDB custom debug records: each subclass names its kind by GUID and writes its
 * own blob.
 */
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using System;

namespace PostSharp.Platform.PortablePdb
{
    abstract class PortablePdbCustomDebuggingInformation : CustomDebuggingInformation
    {
        public abstract Guid Guid { get; }

        public MetadataToken ParentToken { get; set; }

        public abstract void Serialize( BufferWriter writer );
    }
}
