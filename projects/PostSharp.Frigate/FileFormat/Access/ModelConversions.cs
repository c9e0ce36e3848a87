using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Access
{
    /// <summary>
    /// Wraps the address of a record into the model that reads it.
    /// </summary>
    internal static unsafe class ModelConversions
    {
        public static ProcessModel ToModel( this RecordAddress<ProcessRecord> address )
            => address.IsNull ? null : new ProcessModel( address );

        public static ThreadModel ToModel( this RecordAddress<ThreadRecord> address ) => new ThreadModel( address );

        public static ActivityModel ToModel( this RecordAddress<ActivityRecord> address ) => new ActivityModel( address );

        public static StringModel ToModel( this RecordAddress<StringRecord> address ) => new StringModel( address );

        public static ExceptionModel ToModel( this RecordAddress<ExceptionRecord> address ) => new ExceptionModel( address );

        public static StackFrameModel ToModel( this RecordAddress<StackFrameRecord> address ) => new StackFrameModel( address );

        public static IndexEntryModel ToModel( this RecordAddress<IndexEntryRecord> address ) => new IndexEntryModel( address );

        public static WaitAllModel ToModel( this RecordAddress<WaitAllRecord> address ) => new WaitAllModel( address );

        public static ActivityCorrelationExtensionModel ToModel( this RecordAddress<ActivityCorrelationExtensionRecord> address )
            => new ActivityCorrelationExtensionModel( address );

        public static AsyncActivityExtensionModel ToModel( this RecordAddress<AsyncActivityExtensionRecord> address )
            => new AsyncActivityExtensionModel( address );

        public static AsyncActivitySegmentExtensionModel ToModel( this RecordAddress<AsyncActivitySegmentExtensionRecord> address )
            => new AsyncActivitySegmentExtensionModel( address );

        /// <summary>
        /// Gets the model of the record that an activity waits for (an activity, a string, a <see cref="WaitAllRecord"/>
        /// or an activity correlation), i.e. the target of the <see cref="WaitDependencyExtensionRecord"/>.
        /// </summary>
        public static WaitDependencyModel ToModel( this RecordAddress<WaitDependencyExtensionRecord> address )
            => address.IsNull
                ? WaitDependencyModel.Null
                : new WaitDependencyModel( address.Page.GetRecordAddress( address.Value->WaitDependency.Rva ) );
    }
}
