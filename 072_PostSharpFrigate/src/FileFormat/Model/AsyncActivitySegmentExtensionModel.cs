/*
 * Exposes a segment extension record through models: the previous, next and logical-activity
 * references are resolved through the owning page into activity models, and Index is read straight
 * from the record.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly struct AsyncActivitySegmentExtensionModel : IModel
    {
        internal readonly RecordAddress<AsyncActivitySegmentExtensionRecord> address;
        internal AsyncActivitySegmentExtensionModel( RecordAddress<AsyncActivitySegmentExtensionRecord> address )
        {
            this.address = address;
        }

        RecordAddress IModel.Address => this.address;

        public bool IsNull => this.address.IsNull;

        /// <summary>
        /// When the extension itself is null, this returns ActivityModel.Null instead of
        /// dereferencing the pointer.
        /// </summary>
        public unsafe ActivityModel NextSegment => this.IsNull ? ActivityModel.Null : this.address.Page.GetRecordAddress( this.address.Value->NextSegment ).ToModel();

        public unsafe ActivityModel PreviousSegment => this.IsNull ? ActivityModel.Null : this.address.Page.GetRecordAddress( this.address.Value->PreviousSegment ).ToModel();

        /// <summary>
        /// Has no null guard, unlike the neighbor links, so IsNull must be false.
        /// </summary>
        public unsafe ActivityModel LogicalActivity => this.address.Page.GetRecordAddress( this.address.Value->LogicalActivity ).ToModel();

        public unsafe int Index => this.address.Value->Index;
    }
}
