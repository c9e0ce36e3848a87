/*
 * Wraps the address of an activity-correlation extension record and reads its fields through a
 * pointer on each access, resolving the stored parent and child references on the owning page into
 * activity models.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly struct ActivityCorrelationExtensionModel : IModel
    {
        private readonly RecordAddress<ActivityCorrelationExtensionRecord> address;

        internal ActivityCorrelationExtensionModel( RecordAddress<ActivityCorrelationExtensionRecord> address )
        {
            this.address = address;
        }

        RecordAddress IModel.Address => this.address;

        public bool IsNull => this.address.IsNull;

        public unsafe ActivityCorrelationStatus Status => this.address.Value->Status;

        /// <summary>
        /// Dereferences the record directly, so IsNull must be false before reading Parent or
        /// Child.
        /// </summary>
        public unsafe ActivityModel Parent => this.address.Page.GetRecordAddress( this.address.Value->Parent ).ToModel();

        public unsafe ActivityModel Child => this.address.Page.GetRecordAddress( this.address.Value->Child ).ToModel();
    }
}
