/*
 * Wraps one entry of an index as a node in a doubly linked list, where each entry points at an
 * activity. Next and Previous resolve the neighbour references on the current page, so the list
 * can be walked in either direction from any entry.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct IndexEntryModel : IModel
    {
        private readonly RecordAddress<IndexEntryRecord> address;

        internal IndexEntryModel( RecordAddress<IndexEntryRecord> address ) => this.address = address;

        public bool IsNull => this.address.IsNull;

        public IndexEntryModel Next => this.address.Page.GetRecordAddress( this.address.Value->NextEntry ).ToModel();

        public IndexEntryModel Previous => this.address.Page.GetRecordAddress( this.address.Value->PreviousEntry ).ToModel();

        public ActivityModel Activity => this.address.Page.GetRecordAddress( this.address.Value->Activity ).ToModel();

        RecordAddress IModel.Address => throw new NotImplementedException();
    }
}
