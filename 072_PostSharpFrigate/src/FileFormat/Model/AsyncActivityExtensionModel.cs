/*
 * Read-only view over an async-activity extension record; SegmentCount is read from the record
 * through the pointer on every access, and the struct holds nothing but the address.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly struct AsyncActivityExtensionModel : IModel
    {
        private readonly RecordAddress<AsyncActivityExtensionRecord> address;

        internal AsyncActivityExtensionModel( RecordAddress<AsyncActivityExtensionRecord> address )
        {
            this.address = address;
        }

        RecordAddress IModel.Address => this.address;

        public bool IsNull => this.address.IsNull;

        public unsafe int SegmentCount => this.address.Value->SegmentCount;
    }
}
