/*
 * Exposes the process record at the root of a log file: its name, file name, machine, command line
 * and main thread id, along with a collection over its threads and a dictionary of its indexes.
 * The constructor walks the index chain once, from FirstIndex through NextIndex until a null
 * address. It keys each IndexModel by its name, read as a string.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Model
{
    public class ProcessModel : IModel
    {
        /// <summary>
        /// Internal so that ThreadModelCollection can read ThreadCount and FirstThread from the
        /// same record.
        /// </summary>
        internal readonly RecordAddress<ProcessRecord> Address;
        private readonly Dictionary<string, IndexModel> indexes = new Dictionary<string, IndexModel>();

        internal unsafe ProcessModel( RecordAddress<ProcessRecord> address )
        {
            this.Address = address;
            this.Threads = new ThreadModelCollection( this );

            for ( var currentIndex = address.Page.GetRecordAddress( address.Value->FirstIndex ); !currentIndex.IsNull; currentIndex = currentIndex.Page.GetRecordAddress( currentIndex.Value->NextIndex ) )
            {
                // Dictionary.Add throws ArgumentException if two indexes share a name. With no
                // indexes, the dictionary stays empty.
                this.indexes.Add( currentIndex.Page.ReadString( currentIndex.Value->IndexName ), new IndexModel( currentIndex ) );
            }
        }

        public bool IsNull => this.Address.IsNull;

        public unsafe StringModel Name => this.Address.Page.GetRecordAddress( this.Address.Value->ProcessName ).ToModel();

        public unsafe StringModel FileName => this.Address.Page.GetRecordAddress( this.Address.Value->ProcessFileName ).ToModel();

        public unsafe StringModel MachineName => this.Address.Page.GetRecordAddress( this.Address.Value->ProcessMachineName ).ToModel();

        public unsafe StringModel CommandLineArguments => this.Address.Page.GetRecordAddress( this.Address.Value->ProcessCommandLineArguments ).ToModel();

        public unsafe int MainThreadId => this.Address.Value->MainThreadId;

        public ThreadModelCollection Threads { get; }

        public IReadOnlyDictionary<string, IndexModel> Indexes => this.indexes;

        RecordAddress IModel.Address => this.Address;
    }
}
