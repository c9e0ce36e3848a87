using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using PostSharp.Patterns.Formatters;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// A base class for log record builders that build a text record.
    /// </summary>
    public abstract class TextLogRecordBuilder : LogRecordBuilder
    {
        private static readonly char[] lineSeparators = new[] { '\r', '\n', '\f' };
        private static readonly IFormatter<double> durationFormatter = new ExecutionTimeFormatter();
        private static readonly IFormatter<int> intFormatter = FormatterRepository<LoggingFormattingRole>.Get<int>();
        private readonly UnsafeStringBuilder actionStringBuilder;
        private bool appendClosingParenthesis;
        private char requiredPunctuation;
        private const char noPunctuation = '\0';
        private double executionTime = -1;
        private bool isOvertime;
        private bool contextDescriptionEnded;
        private bool appendDelimiter;
        private int returnValuesCount;
        private readonly HashSet<string> emittedProperties = new HashSet<string>();

        /// <summary>
        /// Writes the completed message to the underlying log.
        /// </summary>
        /// <param name="message">The message.</param>
        protected abstract void Write(UnsafeString message);

        /// <summary>
        /// Gets the builder used to write the message.
        /// </summary>
        protected UnsafeStringBuilder StringBuilder { get; private set; }

        /// <summary>
        /// Gets a reference to the current <see cref="TextLoggingBackend"/>.
        /// </summary>
        public TextLoggingBackend Backend { get; }

        /// <summary>
        /// Gets the current <see cref="TextLoggingBackendOptions"/>.
        /// </summary>
        public TextLoggingBackendOptions BackendOptions => this.Backend.Options;

        /// <summary>
        /// Gets the current <see cref="LoggingOptions"/>.
        /// </summary>
        protected LoggingOptions Options { get; private set; }

        /// <summary>
        /// Gets the current <see cref="LoggingProfile"/>.
        /// </summary>
        protected LoggingProfile Profile { get; private set; }

        /// <summary>
        /// Gets the current <see cref="LoggingTypeSource"/>.
        /// </summary>
        protected LoggingTypeSource TypeSource { get; private set; }

        /// <summary>
        /// Gets the current <see cref="LogLevel"/>.
        /// </summary>
        protected LogLevel Level { get; private set; }

        /// <summary>
        /// Gets the current <see cref="Exception"/>.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the name of the source member.
        /// </summary>
        public string MemberName { get; private set; }

        /// <summary>
        /// Gets the <see cref="SourceLineInfo"/> of the point being logged.
        /// </summary>
        public SourceLineInfo SourceLineInfo { get; private set; }

        /// <summary>
        /// Gets the <see cref="Type"/> of the current method.
        /// </summary>
        public Type SourceType { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextLogRecordBuilder"/> class.
        /// </summary>
        /// <param name="backend"></param>
        protected TextLogRecordBuilder(TextLoggingBackend backend)
        {
            this.Backend = backend;
            this.actionStringBuilder = backend.ActionStringBuilderPool.GetInstance();
        }

        /// <summary>
        /// Adds a new record to the underlying log.
        /// </summary>
        /// <param name="context">Current <see cref="LoggingContext"/>.</param>
        /// <param name="recordInfo"><see cref="LogRecordInfo"/> for the beginning of the record.</param>
        /// <param name="memberInfo"></param>
        public override void BeginRecord(LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo)
        {
            base.BeginRecord(context, ref recordInfo, ref memberInfo);

            this.Options = recordInfo.Options;
            this.Level = this.Options.Level;
            this.Profile = memberInfo.Profile;
            this.TypeSource = memberInfo.Source;
            this.MemberName = memberInfo.MemberName;
            this.SourceLineInfo = memberInfo.SourceLineInfo;
            this.SourceType = memberInfo.Source.SourceType;
            this.returnValuesCount = memberInfo.ReturnValueCount;

            if (this.MustBuildContextDescription())
            {
                this.StringBuilder = this.Context.DescriptionBuilder;
                this.AppendMemberName();
                this.AppendOpeningParenthesis();
            }
            else
            {
                this.StringBuilder = this.actionStringBuilder;
                this.contextDescriptionEnded = true;
                this.AppendProlog();
            }
        }

        /// <summary>
        /// Adds a new custom-logged record to the underlying log.
        /// </summary>
        /// <param name="context">Current <see cref="LoggingContext"/>.</param>
        /// <param name="recordInfo">Structure containing the properties of the record. The behavior of the backend is not allowed to
        /// retain or modify the object beyond the scope of the method call, since the structure is deallocated on the stack.</param>
        public override void BeginCustomRecord(LoggingContext context, ref CustomLogRecordInfo recordInfo)
        {
            base.BeginCustomRecord(context, ref recordInfo);

            this.Level = recordInfo.Level;
            this.TypeSource = recordInfo.Source;
            this.Profile = null;

            if (!recordInfo.CallerInfo.IsNull)
            {
                this.SourceLineInfo = recordInfo.CallerInfo.SourceLineInfo;
                this.MemberName = recordInfo.CallerInfo.MethodName;

                if (this.TypeSource.SourceType.TypeHandle.Equals(recordInfo.CallerInfo.SourceTypeToken))
                {
                    this.SourceType = this.TypeSource.SourceType;
                }
                else
                {
                    this.SourceType = recordInfo.CallerInfo.SourceType;
                }
            }
            else
            {
                if (!this.SourceLineInfo.IsNull)
                {
                    this.SourceLineInfo = default;
                }

                this.SourceType = this.TypeSource.SourceType;
            }

            if (this.MustBuildContextDescription())
            {
                this.StringBuilder = this.Context.DescriptionBuilder;

                if (this.BackendOptions.IncludeType)
                {
                    this.AppendTypeName();
                    this.RequireDelimiter();
                }

                if (this.Context.Kind != LoggingContextKind.Ephemeral || (this.CustomRecordAttributes & CustomLogRecordAttributes.WriteActivityDescriptionAndOutcome) != 0)
                {
                    return;
                }

                this.EndContextDescription();
            }
            else
            {
                this.StringBuilder = this.actionStringBuilder;
                this.contextDescriptionEnded = true;
            }

            this.AppendProlog();
        }

        /// <summary>
        /// Appends a semantic for the current full name of the type logging this message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void AppendTypeName()
        {
            if (this.BackendOptions.IncludeNamespace)
            {
                this.AppendSemanticParameter(SemanticParameterKind.TypeName, "TypeName", this.TypeSource.DisplayFullName);
            }
            else
            {
                this.AppendSemanticParameter(SemanticParameterKind.TypeName, "TypeName", this.TypeSource.DisplayName);
            }
        }

        /// <summary>
        /// Appends a character to the printed string.
        /// </summary>
        /// <param name="c"></param>
        protected virtual void AppendSpecialChar(char c)
        {
            this.StringBuilder.Append(c);
        }

        [ExplicitCrossPackageInternal]
        internal static FormattingOptions GetFormattingOptions<T>(SemanticParameterKind kind, T value)
        {
            switch (kind)
            {
                case SemanticParameterKind.ParameterValue:
                case SemanticParameterKind.ReturnValue:
                case SemanticParameterKind.ReturnItemValue:
                case SemanticParameterKind.PropertyValue:
                    if (((object) value == null ? typeof(T) : value.GetType()) == typeof(string) || typeof(T) == typeof(char))
                    {
                        return FormattingOptions.Default;
                    }

                    break;
            }

            return FormattingOptions.Unquoted;
        }

        /// <summary>
        /// Appends a name or value to the underlying log.
        /// </summary>
        protected virtual void AppendSemanticParameter(SemanticParameterKind kind, string name, string value, string prefix = null, int index = -1)
        {
            this.StringBuilder.Append(value);
        }

        /// <summary>
        /// Appends a name or value to the underlying log.
        /// </summary>
        protected virtual void AppendSemanticParameter<T>(SemanticParameterKind kind, string name, T value, IFormatter<T> formatter, string prefix = null, int index = -1)
        {
            formatter.WithOptions(GetFormattingOptions(kind, value)).Write(this.StringBuilder, value);
        }

        /// <summary>
        /// Appends a name or value to the underlying log.
        /// </summary>
        protected virtual void AppendSemanticParameter(SemanticParameterKind kind, string name, object value, IFormatter formatter, string prefix = null, int index = -1)
        {
            formatter.WithOptions(GetFormattingOptions(kind, value)).Write(this.StringBuilder, value);
        }

        /// <summary>
        /// Appends a name or value to the underlying log, given the character array of the name.
        /// </summary>
        protected virtual void AppendSemanticParameter<T>(SemanticParameterKind kind, ArraySegment<char> name, T value, IFormatter<T> formatter, string prefix = null, int index = -1)
        {
            formatter.WithOptions(GetFormattingOptions(kind, value)).Write(this.StringBuilder, value);
        }

        /// <summary>
        /// Gets the name of the component doing the logging. If <see cref="TextLoggingBackendOptions.IncludeNamespace"/> is true,
        /// the full name including namespace is returned.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected string GetSourceName()
        {
            if (this.BackendOptions.IncludeNamespace)
            {
                return this.TypeSource.DisplayFullName;
            }
            else
            {
                return this.TypeSource.DisplayName;
            }
        }

        /// <summary>
        /// Determines whether the <see cref="LoggingContext.Description"/> property of the current <see cref="LoggingContext"/> must be built.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool MustBuildContextDescription()
        {
            return this.Context.Description == null && this.Context.DescriptionBuilder.Length == 0;
        }

        /// <summary>
        /// Checks whether the context description has been completed the should have been. This method is intended only for
        /// defensive programming and code coverage.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void EndContextDescriptionConditional()
        {
            if (!this.contextDescriptionEnded)
            {
                this.EndContextDescription();
                this.AppendProlog();
            }
        }

        /// <summary>
        /// Finalizes the construction of the context description.
        /// </summary>
        protected virtual void EndContextDescription()
        {
            this.AppendClosingParenthesisConditional();
            this.Context.EndDescription();
            this.StringBuilder = this.actionStringBuilder;
            this.contextDescriptionEnded = true;
            this.appendDelimiter = false;
        }

        /// <summary>
        /// Notifies the current object that the description of the custom log record has started to be built.
        /// </summary>
        /// <param name="item">Item being logged.</param>
        /// <param name="options"></param>
        public override void BeginWriteItem(CustomLogRecordItem item, in CustomLogRecordTextOptions options)
        {
            switch (item)
            {
                case CustomLogRecordItem.Message:
                    if (options.Name != null)
                    {
                        this.AppendSemanticParameter(SemanticParameterKind.MessageName, "MessageName", options.Name);

                        this.RequirePunctuation(':');
                    }

                    break;

                case CustomLogRecordItem.ActivityDescription:
                    if (options.Name != null)
                    {
                        if (this.BackendOptions.IncludeType)
                        {
                            this.StringBuilder.Append('.');
                        }

                        this.AppendSemanticParameter(SemanticParameterKind.ActivityName, "ActivityName", options.Name);

                        if (options.ParameterCount > 0)
                        {
                            this.AppendOpeningParenthesis();
                        }
                    }

                    break;

                case CustomLogRecordItem.ActivityOutcome:
                    if (options.Name != null)
                    {
                        this.AppendDelimiterConditional();
                        this.AppendCommaConditional();
                        this.AppendSemanticParameter(SemanticParameterKind.ActivityOutcome, "ActivityOutcome", options.Name);

                        this.RequirePunctuation(':');
                    }

                    break;
            }
        }

        /// <summary>
        /// Notifies the current object that the a complete property of the custom log record has been written.
        /// </summary>
        /// <param name="item">Item being logged.</param>
        public override void EndWriteItem(CustomLogRecordItem item)
        {
            switch (item)
            {
                case CustomLogRecordItem.ActivityDescription:
                    this.EndContextDescriptionConditional();
                    break;

                case CustomLogRecordItem.Message:
                    this.EndContextDescriptionConditional();

                    if (this.requiredPunctuation == noPunctuation)
                    {
                        this.RequireComma();
                    }

                    break;

                case CustomLogRecordItem.ActivityOutcome:

                    if (this.requiredPunctuation == noPunctuation)
                    {
                        this.RequireComma();
                    }

                    break;
            }
        }

        /// <summary>
        /// Appends a closing parenthesis if an opening parenthesis has been appended before.
        /// </summary>
        protected void AppendClosingParenthesisConditional()
        {
            if (this.appendClosingParenthesis)
            {
                this.StringBuilder.Append(')');
                this.appendClosingParenthesis = false;
            }
        }

        /// <summary>
        /// Appends the prologue, that includes the context description and status.
        /// </summary>
        protected virtual void AppendProlog()
        {
            this.AppendIndentString();
            var beforeLength = this.StringBuilder.Length;

            this.AppendContextDescription();

            var hasDescription = this.StringBuilder.Length > beforeLength;

            if (hasDescription)
            {
                this.AppendDelimiter();
            }

            if (this.HasRecordKindName())
            {
                this.AppendRecordKind();

                this.RequirePunctuation(':');
            }
        }

        private bool UseParentContextDescription()
        {
            return this.Context.Kind == LoggingContextKind.Ephemeral
                   && this.RecordKind != LogRecordKind.MethodException
                   && (this.CustomRecordAttributes & CustomLogRecordAttributes.WriteActivityDescriptionAndOutcome) == 0;
        }

        /// <summary>
        /// Appends the context description to the main <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void AppendContextDescription()
        {
            if (this.UseParentContextDescription())
            {
                if (this.Context.ParentContext != null && this.Context.ParentContext.Kind != LoggingContextKind.Thread && this.Context.ParentContext.Source == this.Context.Source)
                {
                    this.AppendContextDescription(this.Context.ParentContext);
                }
                else
                {
                    if (this.BackendOptions.IncludeType)
                    {
                        this.AppendTypeName();
                        return;
                    }
                }
            }
            else
            {
                if (this.Context.Kind == LoggingContextKind.Thread)
                {
                    if (this.BackendOptions.IncludeType)
                    {
                        this.AppendTypeName();
                        return;
                    }
                }
                else
                {
                    this.AppendContextDescription(this.Context);
                }
            }
        }

        /// <summary>
        /// Appends the <see cref="LoggingContext.Description"/> of the specified <see cref="LoggingContext"/> to the
        /// main <see cref="UnsafeStringBuilder"/>.
        /// </summary>
        /// <param name="context">The <see cref="LoggingContext"/>.</param>
        protected virtual void AppendContextDescription(LoggingContext context)
        {
            this.StringBuilder.Append(context.Description);
        }

        /// <summary>
        /// If <see cref="TextLoggingBackendOptions.AppendTrailingPeriod"/> is true and if the message does not end
        /// with punctuation already, appends a trailing period.
        /// </summary>
        protected void AppendTrailingPeriod()
        {
            if (this.BackendOptions.AppendTrailingPeriod && this.StringBuilder.Length > 0)
            {
                switch (this.StringBuilder[this.StringBuilder.Length - 1])
                {
                    case '!':
                    case '.':
                    case '?':
                        break;

                    default:
                        this.StringBuilder.Append('.');
                        break;
                }
            }
        }

        /// <summary>
        /// Determines whether the current <see cref="RecordKind"/> has a predefined name of type <see cref="UnsafeString"/>.
        /// </summary>
        /// <returns><c>true</c> if the current <see cref="RecordKind"/> has a a predefined name, otherwise <c>false</c>.</returns>
        protected bool HasRecordKindName()
        {
            switch (this.RecordKind)
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.MethodSuccess:
                case LogRecordKind.MethodException:
                case LogRecordKind.AsyncMethodAwait:
                case LogRecordKind.AsyncMethodResume:
                case LogRecordKind.ValueChanged:
                case LogRecordKind.CustomActivityEntry:
                case LogRecordKind.CustomActivityException:
                case LogRecordKind.CustomActivitySuccess:
                case LogRecordKind.CustomActivityFailure:
                case LogRecordKind.IteratorYield:
                case LogRecordKind.IteratorMoveNext:
                case LogRecordKind.MethodOvertime:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Appends the printed name of the current <see cref="RecordKind"/>.
        /// </summary>
        /// <returns>True if <see cref="RecordKind"/> is a built-in kind, otherwise false.</returns>
        protected bool AppendRecordKind()
        {
            var sb = this.StringBuilder;

            switch (this.RecordKind)
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.CustomActivityEntry:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Starting");
                    return true;

                case LogRecordKind.MethodException:
                case LogRecordKind.CustomActivityException:
                case LogRecordKind.CustomActivityFailure:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Failed");
                    return true;

                case LogRecordKind.MethodSuccess:
                case LogRecordKind.CustomActivitySuccess:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Succeeded");
                    return true;

                case LogRecordKind.MethodOvertime:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Overtime");
                    return true;

                case LogRecordKind.AsyncMethodAwait:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Awaiting");
                    return true;

                case LogRecordKind.AsyncMethodResume:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Resuming");
                    return true;

                case LogRecordKind.IteratorMoveNext:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Enumerating");
                    return true;

                case LogRecordKind.IteratorYield:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Yielded");
                    return true;

                case LogRecordKind.ValueChanged:
                    this.AppendSemanticParameter(SemanticParameterKind.RecordKind, "RecordStatus", "Assigning");
                    sb.Append(' ');
                    this.AppendSemanticParameter(SemanticParameterKind.MemberName, "MemberName", this.MemberName);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the context description as a string.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use Context.Description.")]
        protected string GetContextDescription()
        {
            return this.Context.Description.ToString();
        }

        /// <summary>
        /// Gets an <see cref="UnsafeString"/> containing the context's description.
        /// </summary>
        /// <returns></returns>
        [Obsolete("Use Context.Description.")]
        protected UnsafeString GetContextDescriptionUnsafe()
        {
            return this.Context.Description;
        }

        /// <summary>
        /// Gets the <see cref="LoggingContext"/> that defines the context description (may be the current
        /// logging context or an ancestor).
        /// </summary>
        /// <returns></returns>
        [Obsolete("Use the Context property.")]
        protected LoggingContext GetContextForDescription()
        {
            return this.Context;
        }

        /// <summary>
        /// Appends the configured delimiter.
        /// </summary>
        protected virtual void AppendDelimiter()
        {
            this.StringBuilder.Append(this.BackendOptions.Delimiter);
            this.appendDelimiter = false;

            this.RequirePunctuation(noPunctuation);
        }

        /// <summary>
        /// Appends the configured delimiter, but only if it has been requested using <see cref="RequireDelimiter"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool AppendDelimiterConditional()
        {
            if (this.appendDelimiter)
            {
                this.AppendDelimiter();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires that the <see cref="AppendDelimiter"/> be called the next time this method is called.
        /// </summary>
        protected void RequireDelimiter()
        {
            this.appendDelimiter = true;
        }

        /// <summary>
        /// Appends the currently printed member including its declaring type.
        /// </summary>
        protected void AppendMemberName()
        {
            var sb = this.StringBuilder;

            if (this.BackendOptions.IncludeType)
            {
                this.AppendTypeName();
                sb.Append('.');
            }

            this.AppendSemanticParameter(SemanticParameterKind.MemberName, "MemberName", this.MemberName);
        }

        /// <summary>
        /// Requires an opening parenthesis once before calling <see cref="AppendClosingParenthesisConditional"/>.
        /// </summary>
        protected void AppendOpeningParenthesis()
        {
            this.StringBuilder.Append('(');
            this.appendClosingParenthesis = true;
        }

        /// <summary>
        /// Appends the required number of space characters based on the value <see cref="TextLoggingBackendOptions.IndentSpaces"/>
        /// and the <see cref="LoggingContext.IndentLevel"/> of the current <see cref="LoggingContext"/>.
        /// </summary>
        /// <param name="additionalIndent">Additional indent level required for this line only.</param>
        protected virtual void AppendIndentString(int additionalIndent = 0)
        {
            if (this.BackendOptions.IndentSpaces > 0)
            {
                var indent = this.Context.IndentLevel + additionalIndent;

                if (indent > 0)
                {
                    this.AppendSpaces(indent * this.BackendOptions.IndentSpaces);
                }
            }
        }

        /// <summary>
        /// Appends a given number of spaces characters at the end of the printed string.
        /// </summary>
        /// <param name="count">Number of spaces to append.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void AppendSpaces(int count)
        {
            if (count > 0)
            {
                this.StringBuilder.Append(' ', count);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void AppendCommaConditional()
        {
            if (this.requiredPunctuation != noPunctuation)
            {
                this.StringBuilder.Append(this.requiredPunctuation, ' ');
                this.requiredPunctuation = noPunctuation;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void AppendComma()
        {
            this.StringBuilder.Append(',', ' ');
            this.requiredPunctuation = noPunctuation;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RequireComma()
        {
            this.requiredPunctuation = ',';
        }

        protected void RequirePunctuation(char punctuation)
        {
            this.requiredPunctuation = punctuation;
        }

        /// <summary>
        /// Appends the value of the <c>this</c> argument.
        /// </summary>
        /// <param name="value">Value to be appended.</param>
        public override void SetThis<T>(T value, IFormatter<T> formatter)
        {
            if (this.RecordKind == LogRecordKind.ValueChanged)
            {
                return;
            }

            this.StringBuilder.Append("this = ");
            this.AppendSemanticParameter(SemanticParameterKind.This, "This", value, formatter);
            this.RequireComma();
        }

        /// <summary>
        /// Appends a predefined tag for an input parameter by value, given the actual argument value.
        /// </summary>
        /// <param name="exception">Parameter value.</param>
        public override void SetException(Exception exception)
        {
            this.EndContextDescriptionConditional();

            this.Exception = exception;

            this.AppendCommaConditional();

            this.StringBuilder.Append("exception = ");
            this.AppendSpecialChar('{');
            this.AppendSemanticParameter(SemanticParameterKind.Exception, "Exception", exception, (IFormatter<Exception>) this.BackendOptions.ExceptionFormatter);
            this.AppendSpecialChar('}');
            this.RequireComma();
        }

        /// <summary>
        /// Let the underlying builder know that the current method execution has been completed.
        /// </summary>
        /// <param name="executionTime">Execution time in milliseconds.</param>
        /// <param name="isOvertime">Message severity.</param>
        public override void SetExecutionTime(double executionTime, bool isOvertime)
        {
            this.EndContextDescriptionConditional();

            this.executionTime = executionTime;
            this.isOvertime = isOvertime;
        }

        /// <summary>
        /// Appends a predefined tag and the actual argument value for an input method parameter by value (in).
        /// </summary>
        /// <param name="index"></param>
        /// <param name="parameterName">Parameter name.</param>
        /// <param name="parameterKind"></param>
        /// <param name="typeName">Parameter type, including namespace.</param>
        /// <param name="value">Argument value.</param>
        /// <typeparam name="T">Type of the argument value.</typeparam>
        /// <param name="formatter"></param>
        public override void SetParameter<T>(int index, string parameterName, ParameterKind parameterKind, string typeName, T value, IFormatter<T> formatter)
        {
            var hasSemanticParameterName = this.RecordKind == LogRecordKind.ValueChanged;
            var isFirstPrintedArgument = hasSemanticParameterName && index == 0;

            if (parameterKind == ParameterKind.Value && this.Context.Description != null && !hasSemanticParameterName)
            {
                return;
            }

            var includeType = this.Options.IncludeParameterType && !hasSemanticParameterName;
            var includeValue = this.Options.IncludeParameterValue;
            var includeName = !isFirstPrintedArgument && (this.Options.IncludeParameterName || (this.RecordKind == LogRecordKind.ValueChanged && includeValue) || (this.RecordKind == LogRecordKind.MethodSuccess && parameterKind != ParameterKind.Value && parameterKind != ParameterKind.ByRefIn && includeValue));

            var sb = this.StringBuilder;

            string typeTag, nameTag, valueTag;

            if (this.RecordKind == LogRecordKind.MethodSuccess)
            {
                nameTag = "OutParameterName";
                typeTag = "OutParameterType";
                valueTag = "OutArg";
            }
            else
            {
                nameTag = "ParameterName";
                typeTag = "ParameterType";
                valueTag = "Arg";
            }

            if (!isFirstPrintedArgument)
            {
                this.AppendCommaConditional();
            }

            if (includeType)
            {
                this.AppendSemanticParameter(SemanticParameterKind.ParameterType, typeTag, typeName, index: index);
            }

            if (includeName)
            {
                if (includeType)
                {
                    sb.Append(' ');
                }

                this.AppendSemanticParameter(SemanticParameterKind.ParameterName, nameTag, parameterName, index: index);
            }

            if (includeValue)
            {
                if (includeType || includeName || isFirstPrintedArgument)
                {
                    sb.Append(' ', '=', ' ');
                }

                if (parameterName != null)
                {
                    this.AppendSemanticParameter(SemanticParameterKind.ParameterValue, parameterName, value, formatter, "@");
                }
                else
                {
                    this.AppendSemanticParameter(SemanticParameterKind.ParameterValue, valueTag, value, formatter, index: index);
                }
            }

            this.RequireComma();
        }

        /// <summary>
        /// Appends the value of a return parameter. Can be one (<paramref name="index"/> == <c>0</c> and <paramref name="returnValueName"/> == null)
        /// or also more than one return value.
        /// </summary>
        /// <param name="index">Zero-based index of the return value.</param>
        /// <param name="returnValueName">If only <see cref="BackendOptions"/> property <see cref="TextLoggingBackendOptions.NameReturnValues"/> is <c>true</c>, defines the name of the return value.</param>
        /// <param name="typeName">Type name. This parameter is ignored.</param>
        /// <param name="value">Value of the return parameter.</param>
        /// <typeparam name="T">Type of the return parameter.</typeparam>
        /// <param name="formatter"></param>
        /// <remarks>
        /// Multiple return values exist when <see cref="BackendOptions"/> property <see cref="TextLoggingBackendOptions.NameReturnValues"/> is <c>true</c>.
        /// </remarks>
        public override void SetReturnValue<T>(int index, string returnValueName, string typeName, T value, IFormatter<T> formatter)
        {
            this.EndContextDescriptionConditional();
            this.AppendCommaConditional();

            if (this.returnValuesCount > 1)
            {
                if (index == 0)
                {
                    this.StringBuilder.Append("returnValue = {");
                }

                if (returnValueName != null)
                {
                    this.AppendSemanticParameter(SemanticParameterKind.ReturnItemName, "ReturnItemName", returnValueName, index: index);

                    this.StringBuilder.Append(' ', '=', ' ');
                }

                this.AppendSemanticParameter(SemanticParameterKind.ReturnItemValue, returnValueName, value, formatter, "$", index);

                if (index == this.returnValuesCount - 1)
                {
                    this.StringBuilder.Append('}');
                }
            }
            else
            {
                this.StringBuilder.Append("returnValue = ");
                this.AppendSemanticParameter(SemanticParameterKind.ReturnValue, "ReturnValue", value, formatter);
            }

            this.RequireComma();
        }

        /// <summary>
        /// Indicate to the underlying message builder that the entire record has been built and can be dumped to the
        /// log backend.
        /// </summary>
        /// <param name="includeExceptionDetails"><c>true</c> to print the description details of the exception, or <c>false</c> otherwise.</param>
        protected void EmitRecord(bool includeExceptionDetails)
        {
            this.EndContextDescriptionConditional();
            this.AppendDelimiterConditional();
            this.AppendEpilogue();
            this.AppendTrailingPeriod();
            if (includeExceptionDetails)
            {
                this.AppendExceptionDetails();
            }

            if (this.RecordKind == LogRecordKind.MethodException && this.Context.Kind == LoggingContextKind.Ephemeral &&
                this.BackendOptions.ShouldLogExceptionPredicate != null && !this.BackendOptions.ShouldLogExceptionPredicate(this.Exception))
            {
                return;
            }

            this.Write(this.StringBuilder.ToUnsafeString());
        }

        /// <summary>
        /// Indicate to the underlying message builder that the entire record has been built and can be dumped to the
        /// log backend.
        /// </summary>
        protected override void EmitRecord()
        {
            this.EmitRecord(false);
        }

        /// <summary>
        /// Writes a parameter of a custom log record.
        /// </summary>
        /// <param name="index">Index of the parameter in the <see cref="CustomLogRecordInfo.Parameters"/> array.</param>
        /// <param name="parameterName"></param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="formatter"></param>
        public override void WriteCustomParameter<T>(int index, ArraySegment<char> parameterName, T value, IFormatter<T> formatter)
        {
            this.AppendSemanticParameter(SemanticParameterKind.CustomParameter, parameterName, value, formatter);
        }

        /// <summary>
        /// When overridden in a derived class, appends a custom parameter that is hidden by default.
        /// </summary>
        /// <param name="index">Index of the parameter in the <see cref="CustomLogRecordInfo.Parameters"/> array.</param>
        /// <param name="parameterName">The parameter name which could be empty.</param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="options"></param>
        /// <param name="formatter"></param>
        /// <typeparam name="T">The parameter type.</typeparam>
        protected virtual void AddHiddenCustomParameter<T>(int index, CharSpan parameterName, T value, in CustomLogParameterOptions options, IFormatter<T> formatter)
        {
        }

        /// <summary>
        /// Writes a parameter of a custom log record.
        /// </summary>
        /// <param name="index">Index of the parameter in the <see cref="CustomLogRecordInfo.Parameters"/> array.</param>
        /// <param name="parameterName"></param>
        /// <param name="value">Value of the parameter.</param>
        /// <param name="options">Additional options for this parameter.</param>
        /// <param name="formatter"></param>
        public override void WriteCustomParameter<T>(int index, in CharSpan parameterName, T value, in CustomLogParameterOptions options, IFormatter<T> formatter)
        {
            if (options.Mode == CustomLogParameterMode.Hidden)
            {
                this.AddHiddenCustomParameter(index, parameterName, value, options, formatter);
                return;
            }

            if (options.Mode == CustomLogParameterMode.NameValuePair)
            {
                this.AppendCommaConditional();
                this.StringBuilder.Append(parameterName);
                this.StringBuilder.Append(' ', '=', ' ');
            }

            // The name may be backed by a string or a character array, so the type is checked at runtime.
            switch (parameterName.Array)
            {
                case string _:
                    this.AppendSemanticParameter(SemanticParameterKind.CustomParameter, parameterName.ToString(), value, formatter, "@");
                    break;

                case char[] _:
                    this.AppendSemanticParameter(SemanticParameterKind.CustomParameter, parameterName.ToCharArraySegment(), value, formatter, "@");
                    break;

                default:
                    throw new AssertionFailedException();
            }

            if (options.Mode == CustomLogParameterMode.NameValuePair)
            {
                this.RequireComma();
            }
        }

        /// <summary>
        /// Writes a string constant that is part of the custom log record.
        /// </summary>
        /// <param name="str">The constant.</param>
        public override void WriteCustomString(ArraySegment<char> str)
        {
            this.WriteCustomString((CharSpan) str);
        }

        /// <summary>
        /// Writes a string constant that is part of the custom log record.
        /// </summary>
        /// <param name="str">The constant.</param>
        public override void WriteCustomString(in CharSpan str)
        {
            this.AppendDelimiterConditional();
            this.AppendCommaConditional();
            this.StringBuilder.Append(str);
        }

        private bool MustAppendSourceLineInfo()
        {
            if (this.SourceLineInfo.IsNull)
            {
                return false;
            }

            if (this.RecordKind == LogRecordKind.ExecutionPoint)
            {
                return true;
            }

            if (this.RecordKind.IsCustom())
            {
                if (!this.BackendOptions.IsIncludeManualLoggingSourceLineInfoSpecified)
                {
                    return this.TypeSource.Options.CustomRecordLoggingOptions.IncludeSourceLineInfo;
                }

                return this.BackendOptions.IncludeManualLoggingSourceLineInfo;
            }
            else
            {
                return this.Profile != null && this.Profile.IncludeSourceLineInfo;
            }
        }

        /// <summary>
        /// Appends the epilogue, that includes the execution time if one is present.
        /// </summary>
        protected void AppendEpilogue()
        {
            if (this.RecordKind == LogRecordKind.AsyncMethodAwait || this.RecordKind == LogRecordKind.AsyncMethodResume)
            {
                this.AppendAsyncInfo();
            }

            if (this.executionTime >= 0)
            {
                this.AppendExecutionTime();

                if (this.isOvertime)
                {
                    this.AppendExecutionTimeThreshold();
                }
            }

            if (this.requiredPunctuation == noPunctuation)
            {
                this.RequireComma();
            }

            this.Context.ForEachProperty(new LoggingPropertyVisitor<object>(this.WriteProperty), true);
            this.ForEachProperty(new LoggingPropertyVisitor<object>(this.WriteProperty));

            if (this.MustAppendSourceLineInfo())
            {
                this.AppendSourceLineInfo();
            }
        }

        /// <summary>
        /// Writes a context property after the context description, unless a property of the same name has already been written.
        /// </summary>
        /// <param name="property">The property to write.</param>
        /// <param name="value">The property value.</param>
        /// <param name="state">Unused state.</param>
        private void WriteProperty(LoggingProperty property, object value, ref object state)
        {
            var index = this.emittedProperties.Count;

            if (property.IsRendered && this.emittedProperties.Add(property.Name))
            {
                this.WriteProperty(property, value, index);
            }
        }

        /// <summary>
        /// Writes a context property after the context description.
        /// </summary>
        /// <param name="property">The property to write.</param>
        /// <param name="value">The property value.</param>
        /// <param name="index">The property index.</param>
        protected virtual void WriteProperty(LoggingProperty property, object value, int index)
        {
            this.AppendCommaConditional();
            this.AppendSemanticParameter(SemanticParameterKind.PropertyName, "PropertyName", property.Name, index: index);
            this.StringBuilder.Append(' ', '=', ' ');
            var formatter = property.Formatter ?? FormatterRepository<LoggingFormattingRole>.Get(value.GetType());
            this.AppendSemanticParameter(SemanticParameterKind.PropertyValue, property.Name, value, formatter, "#", index);
            this.RequireComma();
        }

        /// <summary>
        /// Appends the source line info, e.g. file and line number.
        /// </summary>
        protected virtual void AppendSourceLineInfo()
        {
            if (this.StringBuilder.Length > 0)
            {
                this.AppendComma();
            }

            var stringBuilder = this.StringBuilder;

            stringBuilder.Append("source = ");
            this.AppendSpecialChar('{');
            this.AppendSemanticParameter(SemanticParameterKind.SourceFile, "SourceFile", this.SourceLineInfo.File);
            stringBuilder.Append(": line ");
            this.AppendSemanticParameter(SemanticParameterKind.SourceLine, "SourceLine", this.SourceLineInfo.Line, Int32Formatter.Instance);
            this.AppendSpecialChar('}');
            this.RequireComma();
        }

        /// <summary>
        /// Appends the execution time.
        /// </summary>
        protected virtual void AppendExecutionTime()
        {
            this.AppendCommaConditional();

            var sb = this.StringBuilder;
            sb.Append("executionTime = ");
            this.AppendSemanticParameter(SemanticParameterKind.ExecutionTime, "ExecutionTime", this.executionTime, durationFormatter);
            sb.Append(' ');
            sb.Append('m');
            sb.Append('s');
            this.RequireComma();
        }

        /// <summary>
        /// Appends the execution time threshold, e.g. if an execution time was exceeded.
        /// </summary>
        protected virtual void AppendExecutionTimeThreshold()
        {
            this.AppendCommaConditional();

            var stringBuilder = this.StringBuilder;
            stringBuilder.Append("threshold = ");
            this.AppendSemanticParameter(SemanticParameterKind.ExecutionTimeThreshold, "ExecutionTimeThreshold", this.Profile.ExecutionTimeThreshold, intFormatter);
            stringBuilder.Append(' ');
            stringBuilder.Append('m');
            stringBuilder.Append('s');
            this.RequireComma();
        }

        /// <summary>
        /// Appends the asynchronous call id, e.g. id of the <see cref="AsyncMethodLoggingContext"/>, and the awaited
        /// task (if known).
        /// </summary>
        protected void AppendAsyncInfo()
        {
            var stringBuilder = this.StringBuilder;
            var asyncMethodLoggingContext = (AsyncMethodLoggingContext) this.Context;
            var awaitedTask = asyncMethodLoggingContext.AwaitedTask;
            var awaitedTaskContext = this.Backend.GetAsyncContextOfTask(awaitedTask);

            this.AppendCommaConditional();
            stringBuilder.Append("asyncCallId = ");
            this.AppendSemanticParameter(SemanticParameterKind.ContextId, "AsyncCallId", asyncMethodLoggingContext.AsyncCallId.ToString());

            if (awaitedTaskContext != null)
            {
                this.AppendComma();
                stringBuilder.Append("awaitedAsyncCallId = ");
                this.AppendSemanticParameter(SemanticParameterKind.AwaitedContextId, "AwaitedContextId", awaitedTaskContext.AsyncCallId.ToString());
            }
            else
            {
                var awaitedMethod = asyncMethodLoggingContext.AwaitedMethod;

                if (awaitedMethod == null && awaitedTask != null)
                {
                    var taskInfo = TaskInfoRegistry.GetTaskInfo(awaitedTask);
                    if (taskInfo != null)
                        awaitedMethod = taskInfo.Method;
                }

                if (awaitedMethod != null)
                {
                    this.AppendComma();
                    stringBuilder.Append("awaitedMethod = ");
                    this.AppendSemanticParameter(SemanticParameterKind.AwaitedType, "AwaitedType", awaitedMethod.DeclaringType.Name); // Must be a short name to preserve space.
                    stringBuilder.Append('.');
                    this.AppendSemanticParameter(SemanticParameterKind.AwaitedMethod, "AwaitedMethod", awaitedMethod.Name);
                }
            }

            this.RequireComma();
        }

        /// <summary>
        /// Determines weather the current <see cref="Exception"/> should be logged by the current <see cref="TextLoggingBackend"/>.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool ShouldLogExceptionDetails()
        {
            return this.Exception != null && this.BackendOptions.IncludeExceptionDetails;
        }

        /// <summary>
        /// Appends the <see cref="Exception"/> details.
        /// </summary>
        protected void AppendExceptionDetails()
        {
            if (this.Exception == null)
            {
                return;
            }

            if (!this.BackendOptions.IncludeExceptionDetails)
            {
                return;
            }

            this.AppendTrailingPeriod();

            this.StringBuilder.Append(Environment.NewLine);

            var lines = this.Exception.ToString().Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                this.AppendIndentString(1);
                this.StringBuilder.Append(line);
                this.StringBuilder.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// Returns the message built by this instance.
        /// </summary>
        /// <returns>The message.</returns>
        public override string ToString()
        {
            return this.StringBuilder.ToString();
        }

        /// <summary>
        /// Resets the state of the object so that it can be reused.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();

            this.Options = null;
            this.Profile       = null;
            this.Exception      = null;
            this.executionTime         = -1;
            this.isOvertime            = false;
            this.MemberName     = null;
            this.requiredPunctuation       = noPunctuation;
            this.StringBuilder = null;
            this.appendClosingParenthesis          = false;
            this.contextDescriptionEnded           = false;

            this.actionStringBuilder.Clear();
            this.emittedProperties?.Clear();
        }
    }
}
