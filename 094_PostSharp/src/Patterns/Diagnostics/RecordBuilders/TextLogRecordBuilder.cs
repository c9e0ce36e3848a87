/*
 * Turns one logging event into a single line of text and hands it to the abstract Write method.
 * BeginRecord or BeginCustomRecord first chooses where the text goes. If the logging context has
 * no description yet, the first parts of the record (the member name and an opening parenthesis,
 * or the source name) are written into the context's DescriptionBuilder. The first of
 * SetException, SetExecutionTime, SetReturnValue, WriteCustomString or EmitRecord to run closes
 * that description and switches to the per-instance action builder, where it writes the prolog:
 * indent, context description and a kind word. Parameter, return value and exception calls append
 * to whichever builder is current. EmitRecord adds the epilogue, a trailing period and exception
 * details, then writes the text. Reset clears the per-record flags so the instance can be reused.
 */
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using PostSharp.Patterns.Formatters;
using PostSharp.Reflection;
using System;
using System.Reflection;

namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Derived classes implement Write and can override the AppendSemanticParameter overloads to
    /// capture the kind and name of each value; the base overloads ignore them and write only the
    /// text.
    /// </summary>
    public abstract class TextLogRecordBuilder : LogRecordBuilder
    {
        /// <summary>
        /// Used to split an exception's ToString output into lines; a "\r\n" pair produces an empty
        /// entry between its two characters, which RemoveEmptyEntries drops.
        /// </summary>
        private static readonly char[] lineSeparators = new char[] { '\r', '\n', '\f' };

        /// <summary>
        /// Static formatters shared by all instances: the Type formatter renders the exception type
        /// name, the duration formatter renders the execution time, and the int formatter renders
        /// the profile threshold.
        /// </summary>
        private static readonly IFormatter<Type> typeFormatter = FormatterRepository<Formatters.LoggingFormattingRole>.Get<Type>();
        private static readonly IFormatter<double> durationFormatter = new DurationFormatter();
        private static readonly IFormatter<int> intFormatter = FormatterRepository<Formatters.LoggingFormattingRole>.Get<int>();

        /// <summary>
        /// Taken from the backend's pool once, in the constructor, and kept across records; Reset
        /// only clears it. It receives the record text once the context description is finished or
        /// was not needed.
        /// </summary>
        private readonly UnsafeStringBuilder actionStringBuilder;
        /// <summary>
        /// Set by AppendOpeningParenthesis and consumed by AppendClosingParenthesisConditional, so
        /// a record writes at most one ")".
        /// </summary>
        private bool appendClosingParenthesis;
        /// <summary>
        /// While true, the next AppendComma writes nothing and only clears the flag; RequireComma
        /// clears it in advance so that the first parameter after the prolog is preceded by ", ".
        /// </summary>
        private bool firstComma = true;
        private bool isOvertime;


        /// <summary>
        /// False while text is still going into the context's DescriptionBuilder; once true,
        /// EndContextDescriptionConditional does nothing, so the prolog is written only once per
        /// record.
        /// </summary>
        private bool contextDescriptionEnded;
        /// <summary>
        /// Computed in BeginCustomRecord; while true, the first custom string is preceded by ": ".
        /// </summary>
        private bool appendDelimiterBeforeCustomString;


        /// <summary>
        /// Pending-delimiter flag: RequireDelimiter sets it, and AppendDelimiter writes the
        /// delimiter and clears it, so the delimiter appears only if more text follows.
        /// </summary>
        private bool appendDelimiter;
        /// <summary>
        /// Taken from memberInfo; a value above one switches SetReturnValue to the braced list
        /// form.
        /// </summary>
        private int returnValuesCount;

        /// <summary>
        /// Created lazily by GetContextDescriptionUnsafe and then reused, so the source name can be
        /// returned as an UnsafeString.
        /// </summary>
        private UnsafeStringBuilder sourceNameStringBuilder;

        protected TextLogRecordBuilder(TextLoggingBackend backend)
        {
            this.Backend = backend;
            this.actionStringBuilder = backend.ActionStringBuilderPool.GetInstance();
        }

        /// <summary>
        /// Points either at the context's DescriptionBuilder or at actionStringBuilder, depending
        /// on the stage of the record; Reset sets it to null until the next Begin call.
        /// </summary>
        protected UnsafeStringBuilder StringBuilder { get; private set; }



        /// <summary>
        /// Receives the finished record text; EmitRecord skips the call when the exception
        /// predicate rejects an ephemeral exception record.
        /// </summary>
        protected abstract void Write( UnsafeString message );



        protected LoggingOptions Options { get; private set; }

        protected LoggingProfile Profile { get; private set; }
         
        protected LoggingTypeSource TypeSource { get; private set; }

        protected LogLevel Level { get; private set; }

        /// <summary>
        /// Gets the exception, if applicable, or <c>null</c> otherwise. 
        /// </summary>
        public Exception Exception { get; private set; }

        public TextLoggingBackendOptions BackendOptions => this.Backend.Options;



        /// <summary>
        /// -1 is the sentinel for no timing reported; AppendEpilogue writes a duration only when
        /// the value is zero or more.
        /// </summary>
        double executionTime = -1;


        public String MemberName { get; private set; }




        /// <summary>
        /// Gets the <see cref="SourceLineInfo"/> describing the source code of the log statement. Can be a null structure if the information
        /// is not available or if this information is not to be logged.
        /// </summary>
        public SourceLineInfo SourceLineInfo { get; private set; }

        public Type SourceType { get; private set; }
     
        public TextLoggingBackend Backend { get; }

        /// <summary>
        /// Copies the record and member settings into properties. Example: a context without a
        /// description, IncludeType on, type Foo and member Bar: the description builder receives
        /// "Foo.Bar(" and a closing parenthesis stays pending, so the parameters that follow land
        /// inside the description.
        /// </summary>
        public override void BeginRecord( LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo)
        {
            base.BeginRecord( context, ref recordInfo, ref memberInfo );

            this.Options = recordInfo.Options;
            this.Level = this.Options.Level;
            this.Profile = memberInfo.Profile;
            this.TypeSource = memberInfo.Source;
            this.MemberName = memberInfo.MemberName;
            this.SourceLineInfo = memberInfo.SourceLineInfo;
            this.SourceType = memberInfo.Source.SourceType;
            this.returnValuesCount = memberInfo.ReturnValueCount;

            // The text written here becomes the context's description, which AppendProlog reuses
            // for later records of the same context.
            if ( this.MustAppendContextDescription() )
            {
                this.StringBuilder = this.Context.DescriptionBuilder;
                this.AppendMemberName();
                this.AppendOpeningParenthesis();
            }
            else
            {
                // A description already exists, so writing starts directly in the action builder
                // with the prolog; RequireComma makes the first parameter get a ", " separator.
                this.StringBuilder = this.actionStringBuilder;

                this.contextDescriptionEnded = true;
                this.AppendProlog();
                this.RequireComma();
            }
        }

        public override void BeginCustomRecord( LoggingContext context, ref CustomLogRecordInfo recordInfo )
        {
            base.BeginCustomRecord( context, ref recordInfo );

            // True only when RecordKind shares no bit with the four listed kinds; for those kinds,
            // the custom text follows the prolog without the ": " separator.
            this.appendDelimiterBeforeCustomString = (this.RecordKind & ( LogRecordKind.CustomRecord | LogRecordKind.CustomActivityEntry | LogRecordKind.CustomActivitySuccess | LogRecordKind.ExecutionPoint )) == 0;

            this.Level = recordInfo.Level;
            this.TypeSource = recordInfo.Source;
            // Custom records carry no profile, which is why MustAppendSourceLineInfo reads the
            // custom record options for custom kinds.
            this.Profile = null;

            // When caller information is present, it supplies the source line, member name and
            // source type of the record.
            if ( !recordInfo.CallerInfo.IsNull )
            {
                this.SourceLineInfo = recordInfo.CallerInfo.SourceLineInfo;
                this.MemberName = recordInfo.CallerInfo.MethodName;

                // If the caller's type token matches the type source, the type source's own Type
                // is used; otherwise the caller info's SourceType is used.
                if ( this.TypeSource.SourceType.TypeHandle.Equals( recordInfo.CallerInfo.SourceTypeToken ) )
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
                // Reset does not clear SourceLineInfo, so a value left from an earlier record is
                // cleared here to keep it out of this record.
                if ( !this.SourceLineInfo.IsNull )
                {
                    this.SourceLineInfo = default( SourceLineInfo );
                }

                this.SourceType = this.TypeSource.SourceType;
            }


            // Custom records start the description with only the source name and a pending
            // delimiter; no parenthesis is opened, so AppendClosingParenthesisConditional writes
            // nothing later.
            if ( this.MustAppendContextDescription() )
            {
                this.StringBuilder = this.Context.DescriptionBuilder;
                if ( this.BackendOptions.IncludeType )
                {
                    this.AppendSourceName();
                    this.RequireDelimiter();
                }

            }
            else
            {
                // Same as the non-description branch of BeginRecord: write the prolog now and
                // prime the comma.
                this.contextDescriptionEnded = true;
                this.StringBuilder = this.actionStringBuilder;
                this.AppendProlog();
                this.RequireComma();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected void AppendSourceName()
        {
            this.StringBuilder.Append( this.GetSourceName() );
        }

        /// <summary>
        /// Hook for structural characters such as the braces around exception and source info, so
        /// derived classes can treat them apart from values.
        /// </summary>
        protected virtual void AppendSpecialChar(char c)
        {
            this.StringBuilder.Append( c );
        }

        /// <summary>
        /// The base implementation writes only the value; kind, name, prefix and index exist for
        /// overrides.
        /// </summary>
        protected virtual void AppendSemanticParameter( SemanticParameterKind kind, string name, string value, string prefix = null, int index = -1 )
        {
            this.StringBuilder.Append( value );
        }

        protected virtual void AppendSemanticParameter<T>(SemanticParameterKind kind, string name, T value, IFormatter<T> formatter, string prefix = null, int index = -1)
        {
            formatter.Write( this.StringBuilder, value );
        }

        protected virtual void AppendSemanticParameter<T>(SemanticParameterKind kind, ArraySegment<char> name, T value, IFormatter<T> formatter, string prefix = null, int index = -1 )
        {
            formatter.Write( this.StringBuilder, value );
        }

        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected string GetSourceName()
        {
            // IncludeNamespace selects the full display name over the short one.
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
        /// False for a custom record that borrows its parent's description. Otherwise true only
        /// when the context has neither a finished Description nor a partly built one, so only the
        /// first record in a context builds it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected bool MustAppendContextDescription()
        {
            if ( this.UseParentContextDescription() )
            {
                return false;
            }
            else
            {
                return this.Context.Description == null && this.Context.DescriptionBuilder.Length == 0;
            }
        }

        /// <summary>
        /// Idempotent through contextDescriptionEnded. The first call closes the description and
        /// writes the prolog into the action builder; later calls do nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected void EndContextDescriptionConditional()
        {
            if ( !this.contextDescriptionEnded )
            {
                this.EndContextDescription();
                this.AppendProlog();
            }
        }

        /// <summary>
        /// The order matters: the ")" has to go into the description builder before the switch to
        /// the action builder. The pending delimiter is dropped so it does not carry over into the
        /// action text.
        /// </summary>
        protected virtual void EndContextDescription()
        {
            this.AppendClosingParenthesisConditional();
            this.Context.EndDescription();
            this.StringBuilder = this.actionStringBuilder;
            this.contextDescriptionEnded = true;
            this.appendDelimiter = false;
        }

        protected void AppendClosingParenthesisConditional()
        {
            if ( this.appendClosingParenthesis )
            {
                this.StringBuilder.Append( ')' );
                this.appendClosingParenthesis = false;
            }
        }

        /// <summary>
        /// Writes the indent, then the context description, then either the delimiter and the kind
        /// word or just a pending delimiter. Example for MethodEntry: indent, "Foo.Bar(1)",
        /// Delimiter, "Starting".
        /// </summary>
        protected virtual void AppendProlog()
        {
            this.AppendIndentString();

            var hasContextDescription = this.AppendContextDescription();

            if ( this.HasRecordKindName() )
            {
                this.AppendDelimiter();
                this.AppendRecordKind();
            }
            else if ( hasContextDescription )
            {
                this.RequireDelimiter();
            }
        }

        /// <summary>
        /// Returns whether anything was appended, by comparing the builder length before and after.
        /// If the context is null or belongs to another source type, the source name is written
        /// instead of the stored description.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected virtual bool AppendContextDescription()
        {
            var length = this.StringBuilder.Length;

            if (this.Context?.Source?.SourceType != this.TypeSource.SourceType)
            {
                this.StringBuilder.Append( this.GetSourceName() );
            }
            else
            { 
                var contextDescription = this.GetContextForDescription().Description;
                this.StringBuilder.Append( contextDescription );
            }

            return this.StringBuilder.Length != length;
        }

        protected void AppendTrailingPeriod()
        {
            // Applies only when the option is on and the builder has text; a final '.', '!' or '?'
            // counts as already ending the sentence.
            if ( this.BackendOptions.AppendTrailingPeriod && this.StringBuilder.Length > 0 )
            {
                var lastChar = this.StringBuilder[this.StringBuilder.Length - 1];

                bool hasPeriod;
                switch ( lastChar )
                {
                    case '.':
                    case '!':
                    case '?':
                        hasPeriod = true;
                        break;

                    default:
                        hasPeriod = false;
                        break;
                }

                if ( !hasPeriod )
                {
                    this.StringBuilder.Append( '.' );
                }
            }
        }

        /// <summary>
        /// Must list exactly the kinds that AppendRecordKind handles, because AppendProlog writes a
        /// delimiter before the kind word only when this returns true; CustomActivitySuccess is in
        /// neither list, so it gets no kind word.
        /// </summary>
        protected bool HasRecordKindName()
        {
            switch ( this.RecordKind )
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.MethodSuccess:
                case LogRecordKind.MethodException:
                case LogRecordKind.AsyncMethodAwait:
                case LogRecordKind.AsyncMethodResume:
                case LogRecordKind.ValueChanged:
                case LogRecordKind.CustomActivityEntry:
                case LogRecordKind.CustomActivityException:
                case LogRecordKind.CustomActivityFailure:
                case LogRecordKind.IteratorYield:
                case LogRecordKind.IteratorMoveNext:
                case LogRecordKind.MethodOvertime:
                    return true;

                default:
                    return false;
            }
        }

        protected bool AppendRecordKind()
        {
            // Returns true when a kind word was written. Both custom activity exception and
            // failure map to "Failed".
            var sb = this.StringBuilder;

            switch (this.RecordKind)
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.CustomActivityEntry:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Starting" );
                    return true;


                case LogRecordKind.MethodException:
                case LogRecordKind.CustomActivityException:
                case LogRecordKind.CustomActivityFailure:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Failed" );
                    return true;


                case LogRecordKind.MethodSuccess:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Succeeded" );
                    return true;

                case LogRecordKind.MethodOvertime:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Overtime" );
                    return true;

                case LogRecordKind.AsyncMethodAwait:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Awaiting" );
                    return true;


                case LogRecordKind.AsyncMethodResume:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Resuming" );
                    return true;

                case LogRecordKind.IteratorMoveNext:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Enumerating" );
                    return true;

                case LogRecordKind.IteratorYield:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Yielded" );
                    return true;

                // ValueChanged also names the member being assigned, for example "Assigning
                // Count"; SetParameter then adds " = value".
                case LogRecordKind.ValueChanged:
                    this.AppendSemanticParameter( SemanticParameterKind.RecordKind, "Kind", "Assigning" );
                    sb.Append( ' ' );
                    this.AppendSemanticParameter( SemanticParameterKind.MemberName, "member", this.MemberName );
                    return true;


                default:
                    return false;
            }
        }

        /// <summary>
        /// Same choice as AppendContextDescription, returned as a string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected string GetContextDescription()
        {
            if (this.Context?.Source?.SourceType != this.TypeSource.SourceType)
            {
                return this.GetSourceName();
            }
            else
            {
                return this.GetContextForDescription().Description.ToString();
            }
        }

        /// <summary>
        /// Copies the source name into a reusable builder so it can be returned as an UnsafeString;
        /// a null name becomes an empty string.
        /// </summary>
        protected UnsafeString GetContextDescriptionUnsafe()
        {
            if ( this.Context?.Source?.SourceType != this.TypeSource.SourceType )
            {
                var s = this.GetSourceName() ?? "";

                // The builder is replaced when its capacity is below the name length. The new size
                // is twice the length but at least 2048: for example, a 3000-character name gives
                // a capacity of 6000.
                if ( this.sourceNameStringBuilder == null || this.sourceNameStringBuilder.Capacity < s.Length )
                {
                    this.sourceNameStringBuilder = new UnsafeStringBuilder( Math.Max( 2048, s.Length * 2 ), true );
                }
                else
                {
                    this.sourceNameStringBuilder.Clear();
                }

                this.sourceNameStringBuilder.Append( s );
                return this.sourceNameStringBuilder.ToUnsafeString();
            }
            else
            {
                return GetContextForDescription().Description;
            }
        }

        /// <summary>
        /// True only for a plain custom record whose context has a parent of a non-default kind;
        /// such records show the parent's description instead of building their own.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        private bool UseParentContextDescription()
        {
            return this.RecordKind == LogRecordKind.CustomRecord && this.Context.ParentContext != null &&
                   this.Context.ParentContext.Kind != LoggingContextKind.Default;
        }

        protected LoggingContext GetContextForDescription()
        {
           return this.UseParentContextDescription() ? this.Context.ParentContext : this.Context;
        }

        protected virtual void AppendDelimiter()
        {
            this.StringBuilder.Append( this.BackendOptions.Delimiter );
            this.appendDelimiter = false;
        }

        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected void AppendDelimiterConditional()
        {
            if (this.appendDelimiter)
            {
                this.AppendDelimiter();
            }
        }


        /// <summary>
        /// Defers the delimiter, so it is written only if AppendDelimiterConditional runs before
        /// the record ends.
        /// </summary>
        protected void RequireDelimiter()
        {
            this.appendDelimiter = true;
        }

        /// <summary>
        /// Produces "Member", "Type.Member" or "Namespace.Type.Member" depending on IncludeType and
        /// IncludeNamespace; the namespace option has no effect without IncludeType.
        /// </summary>
        protected void AppendMemberName()
        {
            var sb = this.StringBuilder;

            if (this.BackendOptions.IncludeType)
            {
                if ( this.BackendOptions.IncludeNamespace )
                {
                    this.AppendSemanticParameter(SemanticParameterKind.TypeName, "Type", this.TypeSource.DisplayFullName);
                }
                else
                {
                    this.AppendSemanticParameter(SemanticParameterKind.TypeName, "Type", this.TypeSource.DisplayName );
                }

                sb.Append( '.' );
            }

            this.AppendSemanticParameter(SemanticParameterKind.MemberName, "Member", this.MemberName);
        }

        protected void AppendOpeningParenthesis()
        {
            this.StringBuilder.Append( '(' );
            this.appendClosingParenthesis = true;
        }

        /// <summary>
        /// The space count is (IndentLevel + additionalIndent) * IndentSpaces; for example, level 2
        /// with 4 spaces gives 8. An IndentSpaces of zero turns off indentation, including for
        /// exception detail lines.
        /// </summary>
        protected virtual void AppendIndentString( int additionalIndent = 0 )
        {
            if ( this.BackendOptions.IndentSpaces > 0 )
            {
                var indent = this.Context.IndentLevel + additionalIndent;
                if ( indent > 0 )
                {
                    this.AppendSpaces( indent*this.BackendOptions.IndentSpaces );
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected void AppendSpaces( int count )
        {
            if ( count > 0 )
            {
                this.StringBuilder.Append( ' ', count );
            }
        }

        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected void AppendComma()
        {
            // The first call after Begin (without RequireComma) writes nothing, so the first item
            // directly after "(" has no separator.
            if ( !this.firstComma )
            {
                this.StringBuilder.Append( ',', ' ' );
            }

            this.firstComma = false;
        }

        [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
        protected void RequireComma()
        {
            this.firstComma = false;
        }

        /// <summary>
        /// Nothing is written for ValueChanged records. Otherwise the instance is written as "this
        /// = value" with no leading comma, and RequireComma makes the next parameter start with ",
        /// ".
        /// </summary>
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
        /// Closes the description first, so the exception text goes into the action builder. The
        /// exception is stored for AppendExceptionDetails and the log predicate, but only
        /// MethodException records add ", exception = {Type}".
        /// </summary>
        public override void SetException( Exception exception )
        {
            this.EndContextDescriptionConditional();
            this.Exception = exception;

            if ( this.RecordKind == LogRecordKind.MethodException )
            {
                this.StringBuilder.Append(", exception = ");
                this.AppendSpecialChar('{');
                this.AppendSemanticParameter(SemanticParameterKind.Exception, "Exception", exception.GetType(), typeFormatter );
                this.AppendSpecialChar( '}' );
            }
        }

        /// <summary>
        /// Closes the description and stores the values that AppendEpilogue reads to decide on the
        /// duration and threshold parts.
        /// </summary>
        public override void SetExecutionTime( double executionTime, bool isOvertime )
        {
            this.EndContextDescriptionConditional();
            this.executionTime = executionTime;
            this.isOvertime = isOvertime;
        }
        
        // Reports a method argument.
        public override void SetParameter<T>( int index, string parameterName, ParameterDirection direction, string typeName, T value, IFormatter<T> formatter ) 
        {
            // For ValueChanged records, index 0 is the new value: it gets no comma and no name and
            // is joined to "Assigning Member" by " = ", for example "Assigning Count = 5".
            var isValueChanged = this.RecordKind == LogRecordKind.ValueChanged;
            var isValueChangedValue = isValueChanged && index == 0;
            var isIn = direction == ParameterDirection.In;
            var isByRefIn = direction == ParameterDirection.ByRefIn;

            if ( isIn && 
                 this.Context.Description != null && !isValueChanged )
            {
                // We appended this parameter to the context description, we don't have to have it twice.
                return;
            }

            // Names are also forced for ValueChanged records and for out or ref values on success,
            // whenever values are shown, so success records read "x = 3" rather than a bare "3".
            var includeType = this.Options.IncludeParameterType && ! isValueChanged;
            var includeValue = this.Options.IncludeParameterValue;
            var includeName = !isValueChangedValue && (this.Options.IncludeParameterName
                                || (this.RecordKind == LogRecordKind.ValueChanged && includeValue) 
                                || (this.RecordKind == LogRecordKind.MethodSuccess && !isIn && !isByRefIn && includeValue) );

            var sb = this.StringBuilder;

            String typeSemanticParameter;
            String nameSemanticParameter;
            String prefix;

            // Success records report out values, so they use the Out semantic names and the
            // "OutArg" prefix for unnamed values.
            if ( this.RecordKind == LogRecordKind.MethodSuccess )
            {
                nameSemanticParameter = "OutParameterName";
                typeSemanticParameter = "OutParameterType";
                prefix = "OutArg";
            }
            else
            {
                nameSemanticParameter = "ParameterName";
                typeSemanticParameter = "ParameterType";
                prefix = "Arg";
            }            

            if ( !isValueChangedValue )
            {
                this.AppendComma();
            }

            if ( includeType )
            {
                this.AppendSemanticParameter(SemanticParameterKind.ParameterType, typeSemanticParameter, typeName, null, index);
            }

            if ( includeName )
            {
                if ( includeType )
                {
                    sb.Append(' ');
                }

                this.AppendSemanticParameter(SemanticParameterKind.ParameterName, nameSemanticParameter, parameterName, null, index);
            }

            // " = " is written only when something precedes the value. With only values enabled, a
            // call reads "(1, 2)".
            if ( includeValue )
            {
                if ( includeType || includeName || isValueChangedValue)
                {
                    sb.Append(' ', '=', ' ');
                }

                // Named values use the parameter name with a "_" prefix as their semantic name;
                // unnamed ones fall back to "Arg" or "OutArg" plus the index.
                if (parameterName != null)
                {
                    this.AppendSemanticParameter(SemanticParameterKind.ParameterValue, parameterName, value, formatter, "_");
                }
                else
                {
                    this.AppendSemanticParameter(SemanticParameterKind.ParameterValue, prefix, value, formatter, index: index);
                }
            }
        }

        /// <summary>
        /// With several return values, the calls are expected in index order from 0 to count-1:
        /// index 0 opens "returnValue = {" and the last index closes it. Example with two values:
        /// "returnValue = {a = 1, b = 2}".
        /// </summary>
        public override void SetReturnValue<T>( int index, string returnValueName, string typeName, T value, IFormatter<T> formatter )
        {
            this.EndContextDescriptionConditional();

            this.AppendComma();

            if (this.returnValuesCount > 1)
            {
                if ( index == 0 )
                {
                    this.StringBuilder.Append( "returnValue = {" );
                }

                if (returnValueName != null)
                {
                    this.AppendSemanticParameter(SemanticParameterKind.ReturnItemName, "ReturnItemName", returnValueName, null, index);
                    this.StringBuilder.Append(' ', '=', ' ');
                }

                this.AppendSemanticParameter(SemanticParameterKind.ReturnItemValue, returnValueName, value, formatter, "_", index);

                if (index == this.returnValuesCount-1 )
                {
                    this.StringBuilder.Append( '}' );
                }
            }
            else
            {
                this.StringBuilder.Append( "returnValue = " );
                this.AppendSemanticParameter(SemanticParameterKind.ReturnValue, "ReturnValue", value, formatter);
            }
        }

        /// <summary>
        /// Step order: close the description, add the epilogue (skipped for plain custom records),
        /// add the trailing period, add the exception details, apply the exception filter, and
        /// write.
        /// </summary>
        protected void EmitRecord( bool includeExceptionDetails )
        {
            this.EndContextDescriptionConditional();

            if ( this.RecordKind != LogRecordKind.CustomRecord )
            {
                this.AppendEpilogue();
            }

            this.AppendTrailingPeriod();

            if ( includeExceptionDetails )
            {
                this.AppendExceptionDetails();
            }

            // For custom exception record (i.e. interception exception records), don't log error messages unless needed.
            if ( this.RecordKind == LogRecordKind.MethodException && this.Context.Kind == LoggingContextKind.Ephemeral &&
                 this.BackendOptions.ShouldLogExceptionPredicate != null &&
                 !this.BackendOptions.ShouldLogExceptionPredicate( this.Exception ) )
            {
                return;
            }

            this.Write( this.StringBuilder.ToUnsafeString() );       
        }

        protected override void EmitRecord( )
        {
            this.EmitRecord( false );
        }

        /// <summary>
        /// Adds no comma or delimiter; the surrounding custom strings supply any separators.
        /// </summary>
        public override void WriteCustomParameter<T>( int index, ArraySegment<char> parameterName, T value, IFormatter<T> formatter )
        {
            this.AppendSemanticParameter(SemanticParameterKind.CustomParameter, parameterName, value, formatter);
        }

        public override void WriteCustomString( ArraySegment<char> str )
        {
            // Only plain custom records close the description here; for other custom kinds that
            // are building a description, the strings go into the description builder.
            if (this.RecordKind == LogRecordKind.CustomRecord)
            {
                this.EndContextDescriptionConditional();   
            }

            this.AppendDelimiterConditional();

            if ( this.appendDelimiterBeforeCustomString )
            {
               this.StringBuilder.Append( ':', ' ' );
               this.appendDelimiterBeforeCustomString = false;
            }


            // The segment's characters are copied as they are, with no formatting or escaping.
            StringBuilder.Append( str.Array, str.Offset, str.Count );
        }

        /// <summary>
        /// Determines if the SourceLineInfo should be appended to the record.
        /// </summary>
        private bool MustAppendSourceLineInfo()
        {
            if (this.SourceLineInfo.IsNull)
            {
                return false;
            }

            if ( this.RecordKind == LogRecordKind.ExecutionPoint )
            {
                return true;
            }

            if (this.RecordKind.IsCustom())
            {
                return this.TypeSource.Options.CustomRecordLoggingOptions.IncludeSourceLineInfo;
            }
            else
            {
                return this.Profile.IncludeSourceLineInfo;
            }
        }
        /// <summary>
        /// Adds async await/resume info, then the duration (when one was set and either the call is
        /// overtime or the profile asks for it), the threshold only when overtime, and finally the
        /// source line.
        /// </summary>
        protected void AppendEpilogue()
        {
            if ( this.RecordKind == LogRecordKind.AsyncMethodAwait || this.RecordKind == LogRecordKind.AsyncMethodResume )
            {
                this.AppendAsyncInfo();
            }


            if ( this.executionTime >= 0 )
            {
                if ( this.isOvertime || this.Profile.IncludeExecutionTime )
                {
                    this.AppendExecutionTime();
                    if ( this.isOvertime )
                        this.AppendExecutionTimeThreshold();
                }
            }

            if ( this.MustAppendSourceLineInfo() )
            {
                this.AppendSourceLineInfo();
            }
        }

        protected virtual void AppendSourceLineInfo()
        {
            this.RequireComma();
            this.AppendComma();

            var sb = this.StringBuilder;

            sb.Append("source = ");

            this.AppendSpecialChar( '{' );

            this.AppendSemanticParameter(SemanticParameterKind.SourceFile, "SourceFile", this.SourceLineInfo.File);
            sb.Append(": line ");
            this.AppendSemanticParameter(SemanticParameterKind.SourceLine, "SourceLine", this.SourceLineInfo.Line, Int32Formatter.Instance);
            this.AppendSpecialChar( '}' );
        }

        protected virtual void AppendExecutionTime()
        {
            // Forces a separator the same way, producing ", duration = " followed by the formatted
            // time and " ms".
            this.RequireComma();
            this.AppendComma();

            var sb = this.StringBuilder;

            sb.Append("duration = ");
            this.AppendSemanticParameter(SemanticParameterKind.Duration, "Duration", this.executionTime, durationFormatter);
            sb.Append(' ');

            sb.Append('m');
            sb.Append('s');
        }

        protected virtual void AppendExecutionTimeThreshold()
        {
            // The threshold comes from the profile and is written in milliseconds after the
            // duration, for overtime records only.
            this.RequireComma();
            this.AppendComma();

            var sb = this.StringBuilder;

            sb.Append("threshold = ");
            this.AppendSemanticParameter(SemanticParameterKind.DurationThreshold, "Threshold", this.Profile.ExecutionTimeThreshold, intFormatter);
            sb.Append(' ');

            sb.Append('m');
            sb.Append('s');
        }        

        /// <summary>
        /// Expects the context to be an AsyncMethodLoggingContext; this is only called for await
        /// and resume records. It prefers the awaited task's state machine id, then the awaited
        /// method, and always ends with the current id, for example " for state machine #7 in state
        /// machine #3".
        /// </summary>
        protected void AppendAsyncInfo()
        {
            var sb = this.StringBuilder;
            var asyncContext = (AsyncMethodLoggingContext)this.Context;

            var awaitedContext = this.Backend.GetAsyncContextOfTask(asyncContext.AwaitedTask);
            if (awaitedContext != null)
            {
                sb.Append(this.RecordKind == LogRecordKind.AsyncMethodAwait ? " for state machine #" : " from state machine #");
                this.AppendSemanticParameter(SemanticParameterKind.AwaitedContextId, "AwaitedContextId", awaitedContext.Id,
                    Int64Formatter.Instance);
            }
            else
            {
                MethodBase awaitedMethod = asyncContext.AwaitedMethod;

                // When the context did not record the awaited method, the method registered for
                // the awaited task is used, if any.
                if (awaitedMethod == null && asyncContext.AwaitedTask != null)
                    awaitedMethod = TaskInfoRegistry.GetTaskInfo(asyncContext.AwaitedTask)?.Method;

                if ( awaitedMethod != null )
                {
                    sb.Append(this.RecordKind == LogRecordKind.AsyncMethodAwait ? " for method " : " from method ");
                    this.AppendSemanticParameter(SemanticParameterKind.AwaitedType, "AwaitedType", awaitedMethod.DeclaringType.Name);
                    sb.Append('.');
                    this.AppendSemanticParameter(SemanticParameterKind.AwaitedMethod, "AwaitedMethod", awaitedMethod.Name);
                }
                // If we don't know the awaited method we don't try anything
            }
            sb.Append(" in state machine #");
            this.AppendSemanticParameter(SemanticParameterKind.ContextId, "ContextId", asyncContext.Id, Int64Formatter.Instance);
        }


        /// <summary>
        /// Combines the record kind and the backend option into a value that callers can pass to
        /// EmitRecord(bool).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected bool ShouldLogExceptionDetails()
        {
            return this.RecordKind == LogRecordKind.MethodException && this.BackendOptions.IncludeExceptionDetails;
        }

        /// <summary>
        /// Returns without writing when there is no exception or details are off. Otherwise it ends
        /// the sentence, then writes each non-empty line of Exception.ToString() on its own line,
        /// indented one level deeper than the record.
        /// </summary>
        protected void AppendExceptionDetails()
        {
            if ( this.Exception == null )
            {
                return;
            }
            
                
            var sb = this.StringBuilder;

            if ( !this.BackendOptions.IncludeExceptionDetails )
            {
                return;
            }

            this.AppendTrailingPeriod();

            sb.Append(Environment.NewLine);

            // Splitting on separators and then writing each part followed by Environment.NewLine
            // normalizes the exception's line endings.
            string[] splitString = this.Exception.ToString().Split( lineSeparators, StringSplitOptions.RemoveEmptyEntries );

            for ( int i = 0; i < splitString.Length; i++ )
            {
                this.AppendIndentString( 1 );
                sb.Append( splitString[i] );
                sb.Append( Environment.NewLine );
            }

          
        }

        /// <summary>
        /// Returns whichever builder is current, which may be the context description while it is
        /// still being built.
        /// </summary>
        public override string ToString()
        {
            return this.StringBuilder.ToString();
        }

        /// <summary>
        /// Clears the per-record state so the instance can build another record. The action builder
        /// is emptied but kept, and StringBuilder stays null until the next Begin call sets it.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();

            this.Options = null;
            this.Profile = null;

            this.Exception = null;



            this.executionTime = -1;
            this.isOvertime = false;
        


            this.MemberName = null;
       


            this.firstComma = true;

          
          

            this.StringBuilder = null;

            this.appendClosingParenthesis = false;

            this.contextDescriptionEnded = false;

            this.actionStringBuilder.Clear();
        }
    }
}
