using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using PostSharp.Reflection;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Base class for custom logging backends, i.e. for backends that write a log file with
    /// a custom format or write logging events into a custom transport. This class helps to capture
    /// the semantic of logging events: it decomposes a log event into loosely coupled methods
    /// that can be overridden in derived classes and called according to a well-defined sequence. 
    /// Moreover, the <see cref="LogRecordBuilder"/> class helps to set proper default logging
    /// disposition of methods and fields within backends (i.e. the base implementation is valid
    /// as if all methods where decorated with <see cref="OmitAttribute"/> even if no such capability
    /// is actually built into the framework).
    /// </summary>
    public abstract class LogRecordBuilder : ICustomLogRecordBuilder, IDisposable
    {
        private LogEventData eventData;
        private LogEventData inputMultiplexerEventData;

        /// <summary>
        /// Gets the record kind.
        /// </summary>
        protected LogRecordKind RecordKind { get; private set; }

        /// <summary>
        /// Gets a set of custom record attributes as per <see cref="ILogRecord.CustomAttributes" />.
        /// </summary>
        protected CustomLogRecordAttributes CustomRecordAttributes { get; private set; }

        /// <summary>
        /// Gets the logging context from which logging data is taken from.
        /// </summary>
        [ExplicitCrossPackageInternal]
        protected internal LoggingContext Context { get; private set; }

        /// <summary>
        /// Gets the thread logging context.
        /// </summary>
        protected ThreadLoggingContext ThreadContext { get; private set; }

        /// <summary>
        /// Begins an record without any custom attributes.
        /// </summary>
        /// <param name="context">The logging context.</param>
        /// <param name="recordInfo">Information about the kind and options of the current record.</param>
        /// <param name="memberInfo">Information about the member of the current block.</param>
        public virtual void BeginRecord(LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo)
        {
            this.Begin(context, recordInfo.RecordKind, recordInfo.Options.Level);
        }

        /// <summary>
        /// Begins a custom record.
        /// </summary>
        /// <param name="context">The logging context.</param>
        /// <param name="recordInfo">Information about the kind and options of the current record.</param>
        public virtual void BeginCustomRecord(LoggingContext context, ref CustomLogRecordInfo recordInfo)
        {
            this.Begin(context, recordInfo.RecordKind, recordInfo.Level.WithoutForce());
            this.CustomRecordAttributes = recordInfo.Attributes;
            this.eventData = recordInfo.Data;
        }

        private void Begin(LoggingContext context, LogRecordKind recordKind, LogLevel level)
        {
            this.ThreadContext = context.ThreadContext;
            this.ThreadContext.BeginLog();
            this.Context = context;
            this.RecordKind = recordKind;

            if (recordKind.IsClose())
            {
                context.Unindent();
            }

            switch (level)
            {
                case LogLevel.Error:
                    context.Backend.ExecutionContextData.Transaction?.IncrementErrorCount();
                    break;

                case LogLevel.Critical:
                    context.Backend.ExecutionContextData.Transaction?.IncrementCriticalCount();
                    break;

                case LogLevel.Warning:
                    context.Backend.ExecutionContextData.Transaction?.IncrementWarningCount();
                    break;
            }
        }

        private string syntheticId;

        /// <summary>
        /// Gets the a stable identifier of the current record, by default the synthetic ID.
        /// </summary>
        public string SyntheticId
        {
            get
            {
                if (this.syntheticId == null)
                {
                    if (this.Context.Kind == LoggingContextKind.Ephemeral)
                    {
                        this.syntheticId = this.Context.SyntheticId;
                    }
                    else
                    {
                        // In the context of this record builder, we are allowed to use the ThreadContext because
                        // we send this to the backend synchronously.
                        ThreadLoggingContext threadContext = this.ThreadContext;
                        UnsafeStringBuilder stringBuilder = threadContext.SyntheticIdStringBuilder;
                        stringBuilder.Clear();
                        threadContext.Backend.Options.SyntheticIdFormatter.WriteRecordId(stringBuilder, this.Context);
                        this.syntheticId  = stringBuilder.ToString();
                    }
                }

                return this.syntheticId;
            }
        }

        /// <summary>
        /// Explores properties previously passed to any of the <c>SetXxx</c> methods.
        /// When this method is called, the data if the current log record must not be changed.
        /// </summary>
        /// <param name="visitor">The visitor that will visit all properties of the current log record.</param>
        [Obsolete("Use VisitProperties")]
        public void ForEachProperty(LoggingPropertyVisitor<object> visitor)
        {
            object state = null;
            this.ForEachProperty(visitor, ref state);
        }

        /// <summary>
        /// Explores properties previously passed to any of the <c>SetXxx</c> methods. When this method is called, the
        /// data if the current log record must not be changed.
        /// </summary>
        /// <param name="visitor">The visitor that will visit all properties of the current log record.</param>
        /// <param name="state">An immutable state that will be passed to the visitor method. The visitor
        /// method should construct a new state and pass it to child methods.</param>
        /// <param name="options">Options of visit of custom log properties.</param>
        /// <typeparam name="TState">The type of the state.</typeparam>
        public void VisitProperties<TState>(
            [Required] ILoggingPropertyVisitor<TState> visitor,
            ref TState state,
            in LoggingPropertyVisitorOptions options = default)
        {
            this.eventData.VisitProperties<TState>(visitor, ref state, in options);
            this.inputMultiplexerEventData.VisitProperties(visitor, ref state, in options);
        }

        /// <summary>
        /// Explores properties captured in the new <see cref="LogEventData"/> properties. When this method is called,
        /// the data if the current log record must not be changed.
        /// </summary>
        /// <param name="action">The visitor that will visit all properties of the current log record.</param>
        /// <param name="options">Options of visit of custom log properties.</param>
        public void VisitProperties([Required] Action<string, object> action, in LoggingPropertyVisitorOptions options = default) =>
            this.VisitProperties(SimplePropertyVisitor.Instance, ref action, options);

        /// <summary>
        /// Explores properties previously passed to any of the <c>SetXxx</c> methods. When this method is called,
        /// the data if the current log record must not be changed.
        /// </summary>
        /// <param name="visitor">The visitor that will visit all properties of the current log record.</param>
        /// <param name="state">An immutable state that will be passed to the visitor method. The visitor
        /// method should construct a new state and pass it to child methods.</param>
        /// <typeparam name="T">This state type should be the same type of the visitor type parameter.</typeparam>
        /// <remarks>
        /// This method is a legacy convenience wrapper around <see cref="VisitProperties{TState}(ILoggingPropertyVisitor{TState}, ref TState, in LoggingPropertyVisitorOptions)"/>.
        /// </remarks>
        public void ForEachProperty<T>(LoggingPropertyVisitor<T> visitor, ref T state)
        {
            var legacyState = new LegacyPropertyVisitor<T>.State(visitor, state);
            this.VisitProperties(LegacyPropertyVisitor<T>.Instance, ref legacyState);
            state = legacyState.ChildState;
        }

        /// <summary>
        /// Called before <see cref="EmitRecord"/> when the value of the current object's <c>this</c> parameter is captured.
        /// </summary>
        /// <param name="value">The value of the current object's <c>this</c> parameter.</param>
        /// <typeparam name="T">The type of the value.</typeparam>
        public void SetThis<T>(T value)
        {
            this.SetThis(value, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <inheritdoc />
        public virtual void SetThis<T>(T value, IFormatter<T> formatter) { }


        /// <summary>
        /// Called before <see cref="EmitRecord"/> when a method parameter value is captured.
        /// This method may be called multiple times with the same '<paramref name="index"/>' parameter but compatible types.
        /// </summary>
        /// <param name="index">Parameter index, starting from zero.</param>
        /// <param name="parameterName">The name of the parameter. May be <c>null</c>.</param>
        /// <param name="parameterKind">The kind of parameter (in, out or ref).</param>
        /// <param name="typeName">The declared type of the parameter (not the actual type passed as a value).</param>
        /// <param name="value">The value of the parameter, if able to serialize the actual type.</param>
        /// <typeparam name="T">The type of the parameter value.</typeparam>
        public void SetParameter<T>(int index, string parameterName, ParameterKind parameterKind, string typeName, T value)
        {
            this.SetParameter<T>(index, parameterName, parameterKind, typeName, value,
                FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <inheritdoc />
        public virtual void SetParameter<T>(int index, string parameterName, ParameterKind parameterKind,
            string typeName, T value, IFormatter<T> formatter) { }

        [Obsolete("This method is never called.", true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual void SetRefStructParameter(int index, string parameterName, ParameterKind parameterKind, string typeName, Type type, string toStringValue)
        {
        }

        /// <summary>
        /// Called before <see cref="EmitRecord"/> for each generic type parameter.
        /// </summary>
        /// <param name="index">The index of the generic parameter.</param>
        /// <typeparam name="T">The value of the generic type parameter.</typeparam>
        public virtual void SetTypeGenericParameter<T>(int index) { }

        /// <summary>
        /// Called before <see cref="EmitRecord"/> for each generic parameter.  of the method.
        /// </summary>
        /// <param name="index">The index of the generic parameter.</param>
        /// <typeparam name="T">The value of the generic parameter.</typeparam>
        public virtual void SetMethodGenericParameter<T>(int index) { }

        /// <inheritdoc />
        public abstract void WriteCustomString(ArraySegment<char> str);

        /// <inheritdoc />
        public virtual void WriteCustomString(in CharSpan str)
        {
            this.WriteCustomString(str.ToCharArraySegment());
        }

        /// <inheritdoc />
        public void WriteCustomParameter<T>(int index, ArraySegment<char> parameterName, T value) =>
            this.WriteCustomParameter(index, parameterName, value, FormatterRepository<LoggingFormattingRole>.Get<T>());

        /// <inheritdoc />
        public abstract void WriteCustomParameter<T>(int index, ArraySegment<char> parameterName, T value, IFormatter<T> formatter);

        /// <inheritdoc />
        public virtual void WriteCustomParameter<T>(
            int index,
            in CharSpan parameterName,
            T value,
            in CustomLogParameterOptions options,
            IFormatter<T> formatter)
        {
            this.WriteCustomParameter(index, parameterName.ToCharArraySegment(), value, formatter);
        }

        void ICustomLogRecordBuilder.WriteCustomParameter<T>(
            int index,
            in CharSpan parameterName,
            T value,
            in CustomLogParameterOptions options)
        {
            this.WriteCustomParameter(index, in parameterName, value, in options);
        }

        /// <inheritdoc />
        public void WriteCustomParameter<T>(
            int index,
            in CharSpan parameterName,
            T value,
            in CustomLogParameterOptions options)
        {
            var formatter = FormatterRepository<LoggingFormattingRole>.Get<T>().WithOptions(options.FormattingOptions);
            this.WriteCustomParameter(index, in parameterName, value, in options, formatter);
        }

        /// <summary>
        /// Called after <see cref="EmitRecord"/> for each type generic argument of the method.
        /// </summary>
        /// <param name="index">Parameter index, starting from zero.</param>
        /// <param name="returnValueName">Name of the return value.</param>
        /// <param name="typeName">Type name type of the return value.</param>
        /// <param name="value">The value of the parameter, if able to serialize the actual type.</param>
        /// <typeparam name="T">The value or type.</typeparam>
        public void SetReturnValue<T>(int index, string returnValueName, string typeName, T value)
        {
            this.SetReturnValue(index, returnValueName, typeName, value, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <inheritdoc />
        public virtual void SetReturnValue<T>(int index, string returnValueName, string typeName, T value, IFormatter<T> formatter) { }

        /// <summary>
        /// Called after <see cref="EmitRecord"/> for if the return value of the method is an exception that
        /// the method captured using {@exception} or {@e} placeholders.
        /// </summary>
        /// <param name="exception">Value of the exception returned by the method.</param>
        public virtual void SetException(Exception exception) { }

        /// <summary>
        /// Called after <see cref="EmitRecord"/> for if the method has the execution time captured using
        /// the {@elapsed} placeholder.
        /// </summary>
        /// <param name="executionTime">Execution time, in seconds.</param>
        /// <param name="isOvertime">Value indicating that the activity is still running and that <paramref name="executionTime"/>
        /// is the execution time so far.</param>
        public virtual void SetExecutionTime(double executionTime, bool isOvertime) { }

        internal virtual void SetExecutionTimeNoMultiplexer(double executionTime, bool isOvertime) => this.SetExecutionTime(executionTime, isOvertime);

        /// <summary>
        /// Emits the current record.
        /// </summary>
        protected abstract void EmitRecord();

        /// <inheritdoc />
        protected virtual void Reset()
        {
            this.Context = null;
            this.ThreadContext = null;
            this.eventData = default;
            this.inputMultiplexerEventData = default;
            this.RecordKind = LogRecordKind.None;
            this.syntheticId = null;
        }
        
        internal void Reset2()
        {
            this.Reset();
        }

        /// <summary>
        /// Called after the last <c>SetXxx</c> method to indicate that the <see cref="LogRecordBuilder"/> must
        /// now complete the record.
        /// </summary>
        public virtual void Complete()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.RecordKind.IsCloseCustomActivity())
            {
                if (this.Context is ICustomActivityLoggingContext activity)
                {
                    if (activity.StartTimestamp != 0)
                    {
                        // Set execution time
                        var executionTime = LoggingServices.CurrentTimestamp - activity.StartTimestamp;
                        this.SetExecutionTimeNoMultiplexer(executionTime, false);
                    }
                }
            }

            this.EmitRecord();

            switch (this.RecordKind)
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.AsyncMethodResume:
                case LogRecordKind.CustomActivityEntry:
                case LogRecordKind.IteratorMoveNext:
                    this.Context.Indent();
                    break;
            }

            this.Dispose();
        }

        /// <summary>
        /// Called before <see cref="BeginRecord"/> or <see cref="BeginCustomRecord"/>, or after <see cref="Complete"/>,
        /// to determine if the object can again be used in <see cref="BeginRecord"/>.
        /// </summary>
        public bool IsDisposed => this.RecordKind == LogRecordKind.None;

        /// <summary>
        /// Called by <see cref="Complete"/> or externally when the record builder is used to build a synthetic record.
        /// This method can be called multiple times.
        /// </summary>
        public virtual void Dispose()
        {
            if (!this.IsDisposed)
            {
                if (this.Context.Kind == LoggingContextKind.Ephemeral)
                {
                    this.Context.Dispose();
                }

                this.ThreadContext?.EndLog();

                try
                {
                    this.Reset();
                }
                catch (Exception ex)
                {
                    LoggingServices.OnInternalException(ex, this.Context?.Backend);
                }
            }
        }

        /// <inheritdoc />
        public virtual void BeginWriteItem(CustomLogRecordItem item, in CustomLogRecordTextOptions options)
        {
        }

        /// <inheritdoc />
        public virtual void EndWriteItem(CustomLogRecordItem item)
        {
        }

        internal void SetInputMultiplexEventData(LogEventData eventDataFromPreviousBackend)
        {
            this.inputMultiplexerEventData = eventDataFromPreviousBackend;
        }

        /// <inheritdoc />
        public virtual LogEventData GetOutputMultiplexEventData() => this.inputMultiplexerEventData;
    }
}
