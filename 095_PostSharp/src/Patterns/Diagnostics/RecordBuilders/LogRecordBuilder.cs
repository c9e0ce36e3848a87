using System;
using System.ComponentModel;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Base class for custom log record builders (e.g. <see cref="T:PostSharp.Patterns.Diagnostics.RecordBuilders.JsonLogRecordBuilder" />).
    /// </summary>
    public abstract class LogRecordBuilder : ICustomLogRecordBuilder, IDisposable
    {
        /// <summary>
        /// Determines whether the current record has been disposed.
        /// </summary>
        public bool IsDisposed => RecordKind == LogRecordKind.None;

        /// <summary>
        /// Creates a new <see cref="LogRecordBuilder" />.
        /// This constructor should only be called by the framework (e.g. by an override of the <see cref="P:PostSharp.Patterns.Diagnostics.Contexts.LogRecord.Builder" />
        /// property).
        /// </summary>
        protected LogRecordBuilder()
        {
        }

        /// <summary>
        /// When overriden, receives notification that a record is about to be emitted and applies
        /// the values set in advance.
        /// </summary>
        protected abstract void EmitRecord();

        /// <summary>
        /// When overriden in a derived class, writes a string literal into the record.
        /// </summary>
        /// <param name="str">String literal.</param>
        public abstract void WriteCustomString(ArraySegment<char> str);

        /// <summary>
        /// When overriden in a derived class, writes a custom parameter into the record.
        /// </summary>
        /// <typeparam name="T">Type of the parameter.</typeparam>
        /// <param name="index">Index of the parameter, starting at zero.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="formatter">Formatter.</param>
        public abstract void WriteCustomParameter<T>(int index, ArraySegment<char> parameterName, T value, IFormatter<T> formatter);

        private void Begin(LoggingContext context, LogRecordKind recordKind)
        {
            this.ThreadContext = context.ThreadContext;
            this.ThreadContext.BeginLog();
            this.Context = context;
            this.RecordKind = recordKind;
            if (recordKind.IsClose())
            {
                context.Unindent();
            }
        }

        protected virtual void Reset()
        {
            this.Context = null;
            this.ThreadContext = null;
            this.properties = null;
            this.RecordKind = LogRecordKind.None;
            this.syntheticId = null;
        }

        /// <summary>
        /// When overriden in a derived class, initializes the current object by copying all properties
        /// found in a <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.LogRecordInfo" /> structure.
        /// </summary>
        /// <param name="context">Current logging context.</param>
        /// <param name="recordInfo">A <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.LogRecordInfo" /> defining the record.</param>
        /// <param name="memberInfo">A <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.LogMemberInfo" /> defining the member on behalf of which
        /// the record is being logged.</param>
        public virtual void BeginRecord(LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo)
        {
            this.Begin(context, recordInfo.RecordKind);
        }

        /// <summary>
        /// When overriden in a derived class, initializes the current object by copying all properties
        /// found in a <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.CustomLogRecordInfo" /> structure.
        /// </summary>
        /// <param name="context">Current logging context.</param>
        /// <param name="recordInfo">A <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.CustomLogRecordInfo" /> defining the record.</param>
        public virtual void BeginCustomRecord(LoggingContext context, ref CustomLogRecordInfo recordInfo)
        {
            this.Begin(context, recordInfo.RecordKind);
            this.CustomRecordAttributes = recordInfo.Attributes;
            this.properties = recordInfo.Properties;
        }

        /// <summary>
        /// Writes a <c>this</c> method parameter into the log record.
        /// </summary>
        /// <typeparam name="T">Type of the value, specified as a generic argument to prevent boxing.</typeparam>
        /// <param name="value">Value of the parameter.</param>
        public void SetThis<T>(T value)
        {
            this.SetThis(value, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <summary>
        /// Writes a <c>this</c> method parameter into the log record.
        /// </summary>
        /// <typeparam name="T">Type of the value, specified as a generic argument to prevent boxing.</typeparam>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="formatter">A <see cref="P:PostSharp.Patterns.Formatters.Formatter.Default" /> specified at compile time.</param>
        public virtual void SetThis<T>(T value, IFormatter<T> formatter)
        {
        }

        /// <summary>
        /// Writes a method parameter into the log record.
        /// </summary>
        /// <typeparam name="T">Type of the value, specified as a generic argument to prevent boxing.</typeparam>
        /// <param name="index">Index of the parameter.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="parameterKind">Kind of the parameter.</param>
        /// <param name="typeName">Name (<see cref="P:System.Type.FullName" />) of the parameter type.</param>
        /// <param name="value">Value of the parameter.</param>
        public void SetParameter<T>(int index, string parameterName, ParameterKind parameterKind, string typeName, T value)
        {
            this.SetParameter<T>(index, parameterName, parameterKind, typeName, value, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <summary>
        /// Writes a method parameter into the log record.
        /// </summary>
        /// <typeparam name="T">Type of the value, specified as a generic argument to prevent boxing.</typeparam>
        /// <param name="index">Index of the parameter.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="parameterKind">Kind of the parameter.</param>
        /// <param name="typeName">Name (<see cref="P:System.Type.FullName" />) of the parameter type.</param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="formatter">A <see cref="P:PostSharp.Patterns.Formatters.Formatter.Default" /> specified at compile time.</param>
        public virtual void SetParameter<T>(int index, string parameterName, ParameterKind parameterKind, string typeName, T value, IFormatter<T> formatter)
        {
        }

        /// <summary>
        /// Obsolete. This method is never called.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is never called.", true)]
        public virtual void SetRefStructParameter(int index, string parameterName, ParameterKind parameterKind, string typeName, Type type, string toStringValue)
        {
        }

        /// <summary>
        /// Writes a generic parameter of a generic type.
        /// </summary>
        /// <typeparam name="T">Type of the parameter.</typeparam>
        /// <param name="index">Index of the generic parameter.</param>
        public virtual void SetTypeGenericParameter<T>(int index)
        {
        }

        /// <summary>
        /// Writes a generic parameter of a generic method.
        /// </summary>
        /// <typeparam name="T">Type of the parameter.</typeparam>
        /// <param name="index">Index of the generic parameter.</param>
        public virtual void SetMethodGenericParameter<T>(int index)
        {
        }

        /// <summary>
        /// Writes a string literal into the record. The string can contain named parameters, that are
        /// written later using successive calls to <see cref="M:PostSharp.Patterns.Diagnostics.RecordBuilders.LogRecordBuilder.WriteCustomParameter``1(System.Int32,System.ArraySegment{System.Char},``0,PostSharp.Patterns.Formatters.IFormatter{``0})" />.
        /// </summary>
        /// <param name="str">String literal.</param>
        public virtual void WriteCustomString(in CharSpan str)
        {
            this.WriteCustomString(str.ToCharArraySegment());
        }

        /// <summary>
        /// Writes a custom parameter into the record.
        /// </summary>
        /// <typeparam name="T">Type of the parameter.</typeparam>
        /// <param name="index">Index of the parameter, starting at zero.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        public void WriteCustomParameter<T>(int index, ArraySegment<char> parameterName, T value)
        {
            this.WriteCustomParameter<T>(index, parameterName, value, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <summary>
        /// Writes a custom parameter into the record.
        /// </summary>
        /// <typeparam name="T">Type of the parameter.</typeparam>
        /// <param name="index">Index of the parameter, starting at zero.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="options">Options.</param>
        /// <param name="formatter">Formatter.</param>
        public virtual void WriteCustomParameter<T>(int index, in CharSpan parameterName, T value, in CustomLogParameterOptions options, IFormatter<T> formatter)
        {
            this.WriteCustomParameter<T>(index, parameterName.ToCharArraySegment(), value, formatter);
        }

        /// <summary>
        /// Writes a custom parameter into the record.
        /// </summary>
        /// <typeparam name="T">Type of the parameter.</typeparam>
        /// <param name="index">Index of the parameter, starting at zero.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="options">Options.</param>
        public void WriteCustomParameter<T>(int index, in CharSpan parameterName, T value, in CustomLogParameterOptions options)
        {
            this.WriteCustomParameter<T>(index, in parameterName, value, in options, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <summary>
        /// Writes a return value of a method or method section.
        /// </summary>
        /// <typeparam name="T">Type of the value, specified as a generic argument to prevent boxing.</typeparam>
        /// <param name="index">Index of the return value.</param>
        /// <param name="returnValueName">Name of the return value.</param>
        /// <param name="typeName">Name (<see cref="P:System.Type.FullName" />) of the return value type.</param>
        /// <param name="value">Value of the return value.</param>
        public void SetReturnValue<T>(int index, string returnValueName, string typeName, T value)
        {
            this.SetReturnValue<T>(index, returnValueName, typeName, value, FormatterRepository<LoggingFormattingRole>.Get<T>());
        }

        /// <summary>
        /// Writes a return value of a method or method section.
        /// </summary>
        /// <typeparam name="T">Type of the value, specified as a generic argument to prevent boxing.</typeparam>
        /// <param name="index">Index of the return value.</param>
        /// <param name="returnValueName">Name of the return value.</param>
        /// <param name="typeName">Name (<see cref="P:System.Type.FullName" />) of the return value type.</param>
        /// <param name="value">Value of the return value.</param>
        /// <param name="formatter">A <see cref="P:PostSharp.Patterns.Formatters.Formatter.Default" /> specified at compile time.</param>
        public virtual void SetReturnValue<T>(int index, string returnValueName, string typeName, T value, IFormatter<T> formatter)
        {
        }

        /// <summary>
        /// Writes an exception that has been thrown in the method or section.
        /// </summary>
        /// <param name="exception">The exception that has been thrown in the section.</param>
        public virtual void SetException(Exception exception)
        {
        }

        /// <summary>
        /// Writes execution time and whether the log record sink was slow to emit.
        /// </summary>
        /// <param name="executionTime">The duration of execution.</param>
        /// <param name="isOvertime">If <c>true</c>, the log emission was slow.</param>
        public virtual void SetExecutionTime(double executionTime, bool isOvertime)
        {
        }

        /// <summary>
        /// Gets a string that uniquely identifies the current logging context. If all the properties of such context are
        /// immutable, then the synthetic Id uniquely defines those properties and records having the same
        /// synthetic Id can be considered duplicates.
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
                        ThreadLoggingContext threadContext = this.ThreadContext;
                        UnsafeStringBuilder stringBuilder = threadContext.SyntheticIdStringBuilder;
                        stringBuilder.Clear();
                        threadContext.Backend.Options.SyntheticIdFormatter.WriteRecordId(stringBuilder, this.Context);
                        this.syntheticId = stringBuilder.ToString();
                    }
                }

                return this.syntheticId;
            }
        }

        /// <summary>
        /// Visits all writable properties of this record, including those defined in the logging context and in thread.
        /// </summary>
        public void ForEachProperty(LoggingPropertyVisitor<object> visitor)
        {
            object s = null;
            this.ForEachProperty(visitor, ref s);
        }

        /// <summary>
        /// Visits all writable properties of this record, including those defined in the logging context and in thread.
        /// </summary>
        public void ForEachProperty<T>(LoggingPropertyVisitor<T> visitor, ref T state)
        {
            if (this.properties != null)
            {
                foreach (LoggingProperty loggingProperty in this.properties)
                {
                    object propertyValue = loggingProperty?.Value;
                    if (propertyValue != null)
                    {
                        visitor(loggingProperty, propertyValue, ref state);
                    }
                }
            }
        }

        /// <summary>
        /// Commits the built log record, and/or dispose it so no more execution time can be measured.
        /// </summary>
        public void Complete()
        {
            if (this.IsDisposed)
            {
                return;
            }

            // Measure execution time.
            if (this.RecordKind.IsCloseCustomActivity())
            {
                ICustomActivityLoggingContext customActivityContext = this.Context as ICustomActivityLoggingContext;
                if (customActivityContext.StartTimestamp != 0)
                {
                    var executionTime = LoggingServices.CurrentTimestamp - customActivityContext.StartTimestamp;
                    this.SetExecutionTime(executionTime, false);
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
        /// Disposes the current log record without committing it to the log backend.
        /// No more execution time can be measured afterwards.
        /// </summary>
        public void Dispose()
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
                catch (Exception exception)
                {
                    LoggingServices.OnInternalException(exception, this.Context?.Backend);
                }
            }
        }

        public virtual void BeginWriteItem(CustomLogRecordItem item, in CustomLogRecordTextOptions options)
        {
        }

        public virtual void EndWriteItem(CustomLogRecordItem item)
        {
        }

        void ICustomLogRecordBuilder.WriteCustomParameter<T>(int index, in CharSpan parameterName, T value, in CustomLogParameterOptions options)
        {
            this.WriteCustomParameter<T>(index, in parameterName, value, in options);
        }

        /// <summary>
        /// Gets a <see cref="P:PostSharp.Patterns.Diagnostics.RecordBuilders.LogRecordBuilder.RecordKind" /> enum constant that defines the type of the record (exception, trace, etc.).
        /// </summary>
        protected LogRecordKind RecordKind { get; private set; }

        /// <summary>
        /// Gets a <see cref="T:PostSharp.Patterns.Diagnostics.Custom.CustomLogRecordAttributes" /> enum constant that defines the attributes of a custom record.
        /// </summary>
        protected CustomLogRecordAttributes CustomRecordAttributes { get; private set; }

        /// <summary>
        /// Gets the <see cref="P:PostSharp.Patterns.Diagnostics.RecordBuilders.LogRecordBuilder.Context" /> with which the current log record is being emitted.
        /// </summary>
        protected LoggingContext Context { get; private set; }

        /// <summary>
        /// Gets the <see cref="T:PostSharp.Patterns.Diagnostics.Contexts.ThreadLoggingContext" /> associated with the current thread.
        /// </summary>
        protected ThreadLoggingContext ThreadContext { get; private set; }

        private LoggingProperty[] properties;
        private string syntheticId;
    }
}
