using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A record representing an exception that has been thrown.
    /// </summary>
    internal unsafe struct ExceptionRecord : ILogFileRecord
    {
        private RecordReference message;

        private RecordReference source;

        private RecordReference exceptionType;

        private RecordReference stackTrace;

        public int HResult;
        
        public short InnerExceptionsCount;

        public short StackFramesCount;

        /// <summary>
        /// Gets the error message of the exception.
        /// </summary>
        public RecordReference<StringRecord> Message
        {
            get => this.message;
            set => this.message = value;
        }

        /// <summary>
        /// Gets the name of the application or the object that causes the error.
        /// </summary>
        public RecordReference<StringRecord> Source
        {
            get => this.source;
            set => this.source = value;
        }

        /// <summary>
        /// Gets a serialized string representation of the exception type instance.
        /// </summary>
        public RecordReference<StringRecord> ExceptionType
        {
            get => this.exceptionType;
            set => this.exceptionType = value;
        }

        /// <summary>
        /// Gets a string representation of the immediate frames on the call stack.
        /// </summary>
        public RecordReference<StringRecord> StackTrace
        {
            get => this.stackTrace;
            set => this.stackTrace = value;
        }

        public static RecordReference<ExceptionRecord> GetInnerException( ExceptionRecord* exceptionRecord, int index )
        {
            return (RecordReference<ExceptionRecord>) ((RecordReference*) (exceptionRecord + 1))[index];
        }

        public static void SetInnerException( ExceptionRecord* exceptionRecord, int index,
                                              RecordReference<ExceptionRecord> value )
        {
            ((RecordReference*) (exceptionRecord + 1))[index] =
                (RecordReference) value;
        }

        public static RecordReference<StackFrameRecord> GetStackFrame( ExceptionRecord* exceptionRecord, int index )
        {
            return (RecordReference<StackFrameRecord>)     (( (RecordReference*) (exceptionRecord + 1) )[exceptionRecord->InnerExceptionsCount+index]);
        }

        public static void SetStackFrame( ExceptionRecord* exceptionRecord, int index,
                                          RecordReference<StackFrameRecord> value )
        {
            ((RecordReference*) (exceptionRecord + 1))[ exceptionRecord->InnerExceptionsCount + index ] = (RecordReference) value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.Exception;

        int? ILogFileRecord.FixedRecordSize => null;

        bool ILogFileRecord.IsExtensible => false;

        public static int GetRecordSize( int innerExceptionCount, int stackFrameCount )
        {
            return sizeof(ExceptionRecord) +
                   ( innerExceptionCount + stackFrameCount ) * sizeof(RecordReference);
        }
    }
}
