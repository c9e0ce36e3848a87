/*
 * Views one thread record of a log file: its managed id, name, attributes and root activity.
 * IsMainThread climbs from the record's page to its section, file and process, then compares
 * against the process's main thread id. Equality compares record addresses.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.Enumerators;
using PostSharp.Frigate.FileFormat.Structure;
using System;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly struct ThreadModel : IModel, IEquatable<ThreadModel>
    {
        private readonly RecordAddress<ThreadRecord> address;

        internal ThreadModel( RecordAddress<ThreadRecord> address )
        {
            this.address = address;
        }

        public bool IsNull => this.address.IsNull;

        public unsafe int ManagedThreadId => this.address.Value->ManagedThreadId;

        public bool IsMainThread => this.address.Page.Section.File.Process.MainThreadId == this.ManagedThreadId;

        public unsafe StringModel Name => this.address.Page.GetRecordAddress( this.address.Value->ThreadName ).ToModel();

        public unsafe ThreadAttributes ThreadAttributes => this.address.Value->ThreadAttributes;

        public unsafe ActivityModel RootActivity => this.address.Page.GetRecordAddress( this.address.Value->RootActivity ).ToModel();

        RecordAddress IModel.Address => this.address;

        public bool Equals( ThreadModel other ) => this.address == other.address;

        /// <summary>
        /// Each call creates a fresh enumerator over this thread's activities.
        /// </summary>
        public ThreadActivityVirtualEnumerator GetActivityEnumerator() => new ThreadActivityVirtualEnumerator( null, this );
    }
}
