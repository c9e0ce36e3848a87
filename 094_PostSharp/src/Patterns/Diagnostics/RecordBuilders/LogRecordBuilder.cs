/*
 * Tracks the lifecycle of a single log record and keeps indentation balanced around it.
 * BeginRecord or BeginCustomRecord stores the logging context, its thread context and the record
 * kind, marks the thread as logging and checks that a record may be written. The Set* and
 * WriteCustom* members then receive the record's parts; the virtual ones are empty here and are
 * meant to be overridden. Overloads without a formatter take one from FormatterRepository for
 * LoggingFormattingRole. Complete emits the record through EmitRecord, ends the thread's logging
 * and indents after opening kinds. Reset then clears the builder.
 */
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using PostSharp.Reflection;
using System;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Builder of a <see cref="LogRecord"/>. A new instance of this class must be created for
    /// each log record.
    /// </summary>
    public abstract class LogRecordBuilder
    {
        /// <summary>
        /// Assigned by Begin and read by Complete and Reset. Reset does not clear it, so it keeps
        /// the last kind until the next Begin.
        /// </summary>
        protected LogRecordKind RecordKind { get; private set; }

        /// <summary>
        /// Gets the <see cref="LoggingContext"/> to which the current builder emits messages.
        /// </summary>
        protected LoggingContext Context { get; private set; }

        /// <summary>
        /// Gets the current <see cref="ThreadLoggingContext"/>.
        /// </summary>
        protected ThreadLoggingContext ThreadContext { get; private set; }

        /// <summary>
        /// Writes a custom string.
        /// </summary>
        /// <param name="str">The custom string,</param>
        public abstract void WriteCustomString( ArraySegment<char> str );

        /// <summary>
        /// Writes a custom parameter.
        /// </summary>
        /// <param name="index">The index of the parameter (0 for the first one).</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="formatter">The formatter.</param>
        public abstract void WriteCustomParameter<T>( int index, ArraySegment<char> parameterName, T value, IFormatter<T> formatter );

        /// <summary>
        /// Derived overrides in this code call this base method first, because Context and
        /// ThreadContext are only assigned in Begin.
        /// </summary>
        public virtual void BeginRecord( LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo )
        {
            this.Begin( context, recordInfo.RecordKind );
        }

        public virtual void BeginCustomRecord( LoggingContext context, ref CustomLogRecordInfo recordInfo )
        {
            this.Begin( context, recordInfo.RecordKind );
        }

        /// <summary>
        /// Context and RecordKind are assigned before CheckCanWriteRecord runs, so Complete and
        /// Reset can later rely on them.
        /// </summary>
        void Begin( LoggingContext context, LogRecordKind recordKind )
        {
            this.ThreadContext = context.ThreadContext;
            this.ThreadContext.BeginLog();

            this.Context = context;
            this.RecordKind = recordKind;

            context.CheckCanWriteRecord();

            // Closing kinds unindent before they are written, and Complete indents only after an
            // opening record is written. For example, an entry is written at level 0 and Complete
            // moves the context to level 1; nested records are written at level 1; the matching
            // success record returns to level 0 before it is written, so it lines up with its
            // entry.
            switch ( recordKind )
            {
                case LogRecordKind.MethodSuccess:
                case LogRecordKind.MethodException:
                case LogRecordKind.CustomActivitySuccess:
                case LogRecordKind.CustomActivityFailure:
                case LogRecordKind.CustomActivityException:
                case LogRecordKind.AsyncMethodAwait:
                case LogRecordKind.IteratorYield:
                case LogRecordKind.MethodOvertime:
                    context.Unindent();
                    break;
            }
        }

        /// <summary>
        /// Looks up the logging formatter registered for T and passes it to the overridable
        /// overload.
        /// </summary>
        public void SetThis<T>( T value )
        {
            this.SetThis<T>( value, FormatterRepository<LoggingFormattingRole>.Get<T>() );
        }

        /// <summary>
        /// Default does nothing, so a builder that doesn't override this ignores the 'this' value.
        /// </summary>
        public virtual void SetThis<T>( T value, IFormatter<T> formatter )
        { 
        }

        public void SetParameter<T>( int index, string parameterName, ParameterDirection direction, string typeName, T value )
        { 
            this.SetParameter<T>( index, parameterName, direction, typeName, value, FormatterRepository<LoggingFormattingRole>.Get<T>() );
        }

        public virtual void SetParameter<T>( int index, string parameterName, ParameterDirection direction, string typeName, T value, IFormatter<T> formatter )
        { 
        }

        public virtual void SetTypeGenericParameter<T>( int index ) {}

        public virtual void SetMethodGenericParameter<T>( int index ) {}

        public void WriteCustomParameter<T>( int index, ArraySegment<char> parameterName, T value )
        {
            this.WriteCustomParameter<T>( index, parameterName, value, FormatterRepository<LoggingFormattingRole>.Get<T>() );
        }

        public void SetReturnValue<T>( int index, string returnValueName, string typeName, T value )
        {
            this.SetReturnValue<T>( index, returnValueName, typeName, value, FormatterRepository<LoggingFormattingRole>.Get<T>() );
        }

        public virtual void SetReturnValue<T>( int index, string returnValueName, string typeName, T value, IFormatter<T> formatter )
        { 
        }

        public virtual void SetException( Exception exception )
        { 
        }

        public virtual void SetExecutionTime( double executionTime, bool isOvertime )
        {
        }

        /// <summary>
        /// Emits the log record.
        /// </summary>
        protected abstract void EmitRecord();

        /// <summary>
        /// Only CustomRecord builders dispose the context here; contexts of other kinds are not
        /// disposed by the builder.
        /// </summary>
        protected virtual void Reset()
        {
            if (this.RecordKind == LogRecordKind.CustomRecord) 
            {
                this.Context.Dispose();
            }

            this.Context = null;
            this.ThreadContext = null;
        }

        /// <summary>
        /// Emits the log record and resets this builder.
        /// </summary>
        public void Complete()
        {
            // ThreadContext is null when no Begin has run since the last Reset, so a second
            // Complete call does nothing.
            if ( this.ThreadContext == null )
            {
                return;
            }

            // The record is emitted while Context is still set, because Reset clears it
            // afterwards.
            this.EmitRecord();
            this.ThreadContext.EndLog();

            // Opening kinds indent only after their own record is written, so the entry line stays
            // at the outer level and the records that follow are nested under it.
            switch ( this.RecordKind )
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.AsyncMethodResume:
                case LogRecordKind.IteratorMoveNext:
                case LogRecordKind.CustomActivityEntry:
                    this.Context.Indent();
                    break;
            }

            this.Reset();
        }
    }
}
