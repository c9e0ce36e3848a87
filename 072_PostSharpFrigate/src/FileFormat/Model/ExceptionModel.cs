/*
 * Exposes one exception record stored in a log file page as a read-only view. HResult is read
 * straight through the record pointer, while each text field holds a reference that is resolved
 * against the same page into a StringModel. Inner exceptions and stack frames are exposed as
 * embedded arrays, whose length and items come from two stateless readers that cast the parent
 * address back to an exception record.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct ExceptionModel : IModel
    {
        /// <summary>
        /// The default value makes IsNull true; HResult and the string properties dereference this
        /// address, so callers check IsNull before reading them.
        /// </summary>
        private readonly RecordAddress<ExceptionRecord> address;

        internal ExceptionModel( RecordAddress<ExceptionRecord> address )
        {
            this.address = address;
        }

        public bool IsNull => this.address.IsNull;

        public static ExceptionModel Null => default;

        public int HResult => this.address.Value->HResult;

        public StringModel StackTrace => this.address.Page.GetRecordAddress( this.address.Value->StackTrace ).ToModel();

        public StringModel ExceptionType => this.address.Page.GetRecordAddress( this.address.Value->ExceptionType ).ToModel();

        public StringModel Source => this.address.Page.GetRecordAddress( this.address.Value->Source ).ToModel();

        public StringModel Message => this.address.Page.GetRecordAddress( this.address.Value->Message ).ToModel();

        public EmbeddedArray<ExceptionModel> InnerExceptions => new EmbeddedArray<ExceptionModel>( InnerExceptionReader.Instance, this.address );

        public EmbeddedArray<StackFrameModel> StackFrames => new EmbeddedArray<StackFrameModel>( StackFrameReader.Instance, this.address );

        RecordAddress IModel.Address => this.address;

        /// <summary>
        /// Reads inner exceptions through the stored count and the reference slots of the parent
        /// exception record.
        /// </summary>
        private class InnerExceptionReader : IEmbeddedArrayReader<ExceptionModel>
        {
            private InnerExceptionReader()
            {
            }

            /// <summary>
            /// The parent is the exception's own address, handed to EmbeddedArray by
            /// InnerExceptions. The downcast to an exception record therefore holds as long as this
            /// reader is used only from that property.
            /// </summary>
            public unsafe int GetLength( RecordAddress parent ) => ( (RecordAddress<ExceptionRecord>) parent ).Value->InnerExceptionsCount;

            /// <summary>
            /// ExceptionRecord.GetInnerException yields the reference stored at the given slot. It
            /// is resolved on the parent's page, so an inner exception is always looked up in the
            /// same page as its parent.
            /// </summary>
            public unsafe ExceptionModel GetItem( RecordAddress parent, int index )
                => parent.Page.GetRecordAddress( ExceptionRecord.GetInnerException( ( (RecordAddress<ExceptionRecord>) parent ).Value, index ) ).ToModel();

            /// <summary>
            /// Keeps no state, so one shared instance serves every ExceptionModel.
            /// </summary>
            public static readonly InnerExceptionReader Instance = new InnerExceptionReader();
        }

        /// <summary>
        /// Follows the same pattern as the inner-exception reader, but uses StackFramesCount and
        /// ExceptionRecord.GetStackFrame.
        /// </summary>
        private class StackFrameReader : IEmbeddedArrayReader<StackFrameModel>
        {
            private StackFrameReader()
            {
            }

            public unsafe int GetLength( RecordAddress parent ) => ( (RecordAddress<ExceptionRecord>) parent ).Value->StackFramesCount;

            public unsafe StackFrameModel GetItem( RecordAddress parent, int index )
                => parent.Page.GetRecordAddress( ExceptionRecord.GetStackFrame( ( (RecordAddress<ExceptionRecord>) parent ).Value, index ) ).ToModel();

            public static readonly StackFrameReader Instance = new StackFrameReader();
        }
    }
}
