using PostSharp.Patterns.Diagnostics.Backend;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Threading;
using PostSharp.Patterns.Contracts;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a generic context of logging representing an activity.
    /// </summary>
    public abstract class LoggingContext : ILoggingContext
    {
        private long id;
        private long nextChildId;

        // Minus one means "the value has not been initialized".
        private const long lazyId = -1L;

        private LoggingProperty[] properties;
        private LoggingContext nearestAncestorWithProperties;
        private LoggingContext parentContext;
        private string syntheticId;

        public void ForEachProperty([Required] LoggingPropertyVisitor<object> visitor, bool includeAncestors = true)
        {
            object state = null;
            this.ForEachPropertyImpl(visitor, includeAncestors, ref state, 0);
        }

        public void ForEachProperty<T>([Required] LoggingPropertyVisitor<T> visitor, ref T state, bool includeAncestors = true)
        {
            this.ForEachPropertyImpl(visitor, includeAncestors, ref state, 0);
        }


        private void ForEachPropertyImpl<T>(LoggingPropertyVisitor<T> visitor, bool includeAncestors, ref T state, int depth)
        {
            if (this.properties != null)
            {
                foreach (var property in this.properties)
                {
                    if (property != null && (depth == 0 || property.IsInherited))
                    {
                        var value = property.Value;
                        if (value != null)
                        {
                            visitor(property, value, ref state);
                        }
                    }
                }
            }

            if(includeAncestors)
            {
                this.nearestAncestorWithProperties?.ForEachPropertyImpl(visitor, true, ref state, depth + 1);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this context has been made sharable (see <see cref="MakeSharable"/>).
        /// </summary>
        public bool IsSharable { get; private set; }

        /// <summary>
        /// Initializes a new <see cref="LoggingContext"/> object.
        /// </summary>
        /// <param name="backend">Logging backend to which the context reports log records.</param>
        /// <param name="kind">Kind of context.</param>
        internal LoggingContext( LoggingBackend backend, LoggingContextKind kind )
        {
            this.Backend = backend;
            this.Kind = kind;
            this.DescriptionBuilder = this.Backend.ContextStringBuilderPool.GetInstance();
        }

        /// <summary>
        /// Gets the logging parent context that was in effect at the time
        /// the context was created, or <c>null</c> if there was no context at the time the context was created.
        /// </summary>
        public LoggingContext ParentContext
        {
            get => this.parentContext;
            protected set
            {
                this.parentContext = value;

                if (value != null)
                {
                    if (value.properties == null || value.properties.Length == 0)
                    {
                        this.nearestAncestorWithProperties = value.nearestAncestorWithProperties;
                    }
                    else
                    {
                        this.nearestAncestorWithProperties = value;
                    }
                }
                else
                {
                    this.nearestAncestorWithProperties = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the logging context that was in effect before the context 
        /// was activated as a thread-local context, or <c>null</c> if there was no context activated before
        /// this context.
        /// </summary>
        public LoggingContext ActivationContext { get; protected set; }

        internal LoggingContext AsyncLocalParent { get; set; }

        /// <summary>
        /// Gets the level of indentation of the current context.
        /// </summary>
        public int IndentLevel { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the current object has been disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Gets a number that is incremented every time the context is reused.
        /// </summary>
        int ILoggingContext.RecycleId => this.recycleId;

        private int recycleId;

        private protected void GenerateId( bool isRoot)
        {
            if (isRoot)
            {
                this.GenerateGlobalId();
                return;
            }

            switch (this.Backend.Options.ContextIdGenerationStrategy)
            {
                case ContextIdGenerationStrategy.Default:
                    this.id = lazyId;
                    this.IdGenerationStrategy = ContextIdGenerationStrategy.Global;
                    break;

                case ContextIdGenerationStrategy.Global:
                    this.GenerateGlobalId();
                    break;

                case ContextIdGenerationStrategy.Hierarchical:
                    if (this.parentContext == null || this.parentContext.Kind == LoggingContextKind.Invalid ||
                        this.SyntheticParentId != null || this.SyntheticRootId != null)
                    {
                        this.GenerateGlobalId();
                    }
                    else
                    {
                        this.id = this.GetNextChildId();
                        this.IdGenerationStrategy = ContextIdGenerationStrategy.Hierarchical;
                    }

                    break;

                default:
                    throw new AssertionFailedException("Invalid value for this.Backend.Options.ContextIdGenerationStrategy.");
            }

            void GenerateGlobalId()
            {
                this.id = LoggingServices.GetNextGlobalId();
                this.IdGenerationStrategy = ContextIdGenerationStrategy.Global;
            }
        }

        /// <summary>
        /// Gets the next id to be used by a child of the parent context.
        /// </summary>
        internal long GetNextChildId()
        {
            return Interlocked.Increment( ref this.parentContext.nextChildId );
        }

        /// <summary>
        /// Gets the identifier of the context.
        /// </summary>
        public long Id
        {
            get
            {
                if ( this.id == lazyId )
                {
                    Interlocked.CompareExchange( ref this.id, LoggingServices.GetNextGlobalId(), lazyId );
                }

                return this.id;
            }
        }

        public ContextIdGenerationStrategy IdGenerationStrategy { get; private set; }

        /// <summary>
        /// Gets the exogenous synthetic root identifier of the context, or <c>null</c>.
        /// </summary>
        public virtual string SyntheticRootId => null;

        /// <summary>
        /// Gets the exogenous synthetic parent identifier of the context, or <c>null</c>.
        /// </summary>
        public virtual string SyntheticParentId => null;

        /// <summary>
        /// Gets the full synthetic identifier of the context, which is constructed from the <see cref="Id"/>, <see cref="SyntheticRootId" />,
        /// <see cref="SyntheticParentId" />.
        /// </summary>
        public string SyntheticId
        {
            get
            {
                if ( this.syntheticId == null )
                {
                    var tempBuilder = this.ThreadContext.SyntheticIdStringBuilder;
                    tempBuilder.Clear();
                    this.Backend.Options.SyntheticIdFormatter.WriteContextId( tempBuilder, this );
                    this.syntheticId = tempBuilder.ToString();
                }

                return this.syntheticId;
            }
        }

        internal string SyntheticIdLazy => this.syntheticId;

        /// <summary>
        /// Gets the logging type source.
        /// </summary>
        public LoggingTypeSource Source { get; protected set; }

        /// <summary>
        /// Gets the member name (method or other invokable member) written in the context, or <c>null</c>
        /// if the this context was not created from a method.
        /// </summary>
        public string MemberName { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the current context is indented.
        /// </summary>
        internal bool IsIndented { get; private set; }

        /// <summary>
        /// Indents the current context.
        /// </summary>
        internal void Indent()
        {
            if ( this.IsIndented )
            {
                throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, "The context {0} is already indented.", this ) );
            }

            this.IsIndented = true;
            this.IndentLevel++;
        }

        /// <summary>
        /// Unindents the current context.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the context was indented and the indent level could be reset,
        /// <c>false</c> otherwise.
        /// </returns>
        internal bool Unindent()
        {
            if ( this.IsIndented )
            {
                this.ThreadContext.Unindent();
                this.IsIndented = false;
                this.IndentLevel--;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Pushes the context as the thread-local and async-local context, setting <see cref="ActivationContext"/>
        /// and, unless resuming, <see cref="ParentContext"/>.
        /// </summary>
        internal void PushContext( bool resuming )
        {
            var threadContext = this.ThreadContext;
            this.ActivationContext = threadContext.PushThreadLocalContext(this);
            var asyncLocalContext = threadContext.PushAsyncLocalContext(this) ?? threadContext;
            if (!resuming)
            {
                // If resuming, the parent has already been set, maybe with a different value than ThreadContext.ActiveContext.
                this.ParentContext = asyncLocalContext;
            }
        }

        /// <summary>
        /// Pops the context from the thread-local and async-local contexts.
        /// For more information, see <see cref="PushContext" />.
        /// </summary>
        internal void PopContext()
        {
            var threadContext = this.ThreadContext;
            threadContext.PopThreadLocalContext(this);
            threadContext.PopAsyncLocalContext(this);
        }

        /// <summary>
        /// Cleans up the properties of the current instance and prepares the instance for reuse.
        /// </summary>
        /// <param name="disposing">Should be considered to be <c>true</c>.</param>
        protected virtual void Dispose( bool disposing )
        {
            this.IsDisposed = true;
            this.nearestAncestorWithProperties = null;
            this.parentContext = null;
            this.ActivationContext = null;
            this.IsIndented = false;
            this.DescriptionBuilder?.Clear();
            this.Description = null;
            this.MemberName = null;
            this.Source = null;
            this.id = 0;
            this.recycleId++;

            this.properties = null;
            this.syntheticId = null;
            this.nextChildId = 0;
        }


        /// <summary>
        /// Cleans up the properties of the current instance and prepares the instance for reuse.
        /// </summary>
        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// Ensures that the current context can be recycled.
        /// </summary>
        internal void Recycle()
        {
            if ( this.IsSharable )
            {
                throw new InvalidOperationException("This context cannot be reused because it has been shared.");
            }

            this.IsDisposed = false;
        }

        /// <summary>
        /// Gets the backend that is responsible to serialize log records.
        /// </summary>
        public LoggingBackend Backend { get; }

        /// <summary>
        /// Gets the record description, which is the string representation of passed <see cref="Source"/>,
        /// <see cref="MemberName"/> and of arguments passed to the context when the context was opened. 
        /// </summary>
        public UnsafeString Description { get; private set; }

        internal void EndDescription()
        {
            this.Description = this.DescriptionBuilder.ToUnsafeString();

            if (this.IsSharable)
            {
                // Description can be immutable.
                this.Description.MakeImmutable();
                this.Backend.ContextStringBuilderPool.ReturnInstance(this.DescriptionBuilder);
                this.DescriptionBuilder = null;
            }
        }

        /// <summary>
        /// Gets the <see cref="UnsafeStringBuilder"/> that is used to build the record description, which
        /// can be altered until <see cref="Dispose()"/> is called.
        /// </summary>
        internal UnsafeStringBuilder DescriptionBuilder { get; private set; }

        /// <summary>
        /// Returns the context kind.
        /// </summary>
        public LoggingContextKind Kind { get; }

        /// <summary>
        /// Gets a value indicating whether the current context should not emit a log record for the
        /// operation represented by this context.
        /// </summary>
        public virtual bool IsHidden => false;

        /// <summary>
        /// Returns a pooled log record instance.
        /// </summary>
        public LogRecordBuilder GetRecordBuilder( ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo)
        {
            return this.ThreadContext.GetRecordBuilder( this, ref logRecordInfo, ref logMemberInfo );
        }

        /// <summary>
        /// Returns a pooled log record instance.
        /// </summary>
        public LogRecordBuilder GetCustomRecordBuilder(ref CustomLogRecordInfo recordInfo)
        {
            return this.ThreadContext.GetCustomRecordBuilder(this, ref recordInfo);
        }

        /// <summary>
        /// Marks a context as sharable, which makes its description immutable and prevents the context from being recycled.
        /// </summary>
        public void MakeSharable()
        {
            if (!this.IsSharable)
            {
                this.IsSharable = true;
                if (this.Description != null)
                {
                    this.Description.MakeImmutable();
                    this.DescriptionBuilder.Dispose();
                    this.DescriptionBuilder = null;
                }
            }
        }

        /// <summary>
        /// For debugging purposes only.
        /// </summary>
        public sealed override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            this.ToString(stringBuilder);
            stringBuilder.Append("}");
            return stringBuilder.ToString();
        }

        protected virtual void ToString(StringBuilder stringBuilder)
        {
            stringBuilder.Append(this.GetType().Name);
            stringBuilder.Append(' ');
            if (this.Id != 0)
            {
                stringBuilder.Append("Id=");
                stringBuilder.Append( this.Id );
                stringBuilder.Append(", ");
            }

            stringBuilder.Append("Description=\"");
            if (this.IsDisposed)
            {
                stringBuilder.Append("<disposed>");
            }
            else
            {
                stringBuilder.Append(this.Description);
            }

            stringBuilder.Append("\", IsDisposed=");
            stringBuilder.Append( this.IsDisposed);
            stringBuilder.Append(", ThreadContext.Id=");
            stringBuilder.Append(this.ThreadContext.Id);
        }

        /// <summary>
        /// Gets a value that indicates whether the invocation cannot complete without the help of some
        /// waiting object (<see cref="SetWaitDependency"/>), while other invocations may happen
        /// in parallel.
        /// </summary>
        public abstract bool IsAsync { get; }

        /// <summary>
        /// Sets the object this context is waiting for.
        /// </summary>
        /// <param name="waited">Object the current method is waiting for.</param>
        /// <remarks>
        /// The base implementation throws a <see cref="NotSupportedException"/>.
        /// </remarks>
        public virtual void SetWaitDependency(object waited)
        {
            throw new NotSupportedException();
        }

        public abstract ThreadLoggingContext ThreadContext { get; }

        /// <summary>
        /// Creates a correlation cookie of a context.
        /// </summary>
        public virtual CorrelationCookie CreateCorrelationCookie() => default;

        /// <summary>
        /// Sets the correlation mapping that allows to connect the log records of the current
        /// context with the log records of another context, which is the origin of the correlation.
        /// </summary>
        /// <param name="correlationCookie">Correlation cookie of the origin context.</param>
        public virtual void SetCorrelation(CorrelationCookie correlationCookie)
        {
        }

        internal void Open(LoggingTypeSource typeSource, ThreadLoggingContext threadLoggingContext, LoggingProperty[] properties )
        {
            this.properties = properties;
        }
    }

    /// <summary>
    /// Structure that provides information about the context of a log record.
    /// </summary>
    public struct LogRecordInfo
    {
        /// <summary>
        /// Initializes a new <see cref="LogRecordInfo"/>.
        /// </summary>
        /// <param name="recordKind">Log record kind.</param>
        /// <param name="options">Current options.</param>
        /// <param name="id">Id of the log record.</param>
        public LogRecordInfo( LogRecordKind recordKind, LoggingOptions options, long id )
        {
            this.Options = options;
            this.RecordKind = recordKind;
            this.Id = id;
        }

        /// <summary>
        /// Gets the current <see cref="LoggingOptions"/>.
        /// </summary>
        public LoggingOptions Options { get; }

        /// <summary>
        /// Gets the kind of log record.
        /// </summary>
        public LogRecordKind RecordKind { get; }

        /// <summary>
        /// Gets the id of the log record.
        /// </summary>
        public long Id { get; }
    }
}
