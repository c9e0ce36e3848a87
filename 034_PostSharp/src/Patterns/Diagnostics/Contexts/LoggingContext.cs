using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a diagnostics context under which logs are written.
    /// </summary>
    public abstract class LoggingContext : ILoggingContext, IDisposable
    {
        private const long lazyId = -1L;
        private LoggingProperty[] properties;
        private LoggingContext nearestAncestorWithProperties;
        private int recycleId;
        private LoggingContext parentContext;
        private string syntheticId;
        private long id;
        private long nextChildId;

        /// <summary>
        /// Gets a value indicating if the current context is asynchronous.
        /// Async contexts cannot inherit from <see cref="LoggingContext.ActivationContext" /> and should register
        /// using <see cref="LoggingServices.PushThreadLoggingContext(LoggingContext)"/>. Since they're asynchronous, they're also
        /// allowed to cross threads.
        /// Non async contexts cannot cross await boundaries and will
        /// make <see cref="InvalidOperationException"/> exceptions to be thrown when trying
        /// to push them.
        /// </summary>
        public abstract bool IsAsync { get; }

        /// <summary>
        /// Gets the <see cref="ThreadLoggingContext"/> of the current thread.
        /// Note that if this context has been recycled and used on a different thread, it
        /// might have a different backend.
        /// </summary>
        public abstract ThreadLoggingContext ThreadContext { get; }

        /// <summary>
        /// Iterates the properties of the current context and of its ancestors.
        /// Visiting this collection doesn't cause new descendants to be loaded lazily.
        /// </summary>
        /// <param name="visitor">A visitor method.</param>
        /// <param name="includeAncestors">Iterate not only inherited properties of the current context,
        /// and not only the non-inherited one, but also inherited ones coming from ancestors.</param>
        public void ForEachProperty([Required] LoggingPropertyVisitor<object> visitor, bool includeAncestors = true)
        {
            object state = null;
            this.ForEachPropertyImpl(visitor, includeAncestors, ref state, 0);
        }

        /// <summary>
        /// Iterates the properties of the current context and of its ancestors.
        /// Visiting this collection doesn't cause new descendants to be loaded lazily.
        /// </summary>
        /// <param name="visitor">A visitor method.</param>
        /// <param name="state">Any state to be passed to the <paramref name="visitor"/> method.</param>
        /// <param name="includeAncestors">Iterate not only inherited properties of the current context,
        /// and not only the non-inherited one, but also inherited ones coming from ancestors.</param>
        /// <typeparam name="T">Type of <paramref name="state"/>.</typeparam>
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
                    if (property != null)
                    {
                        if (depth == 0 || property.IsInherited)
                        {
                            var value = property.Value;

                            if (value != null)
                            {
                                visitor(property, value, ref state);
                            }
                        }
                    }
                }
            }

            if ( includeAncestors )
            {
                this.nearestAncestorWithProperties?.ForEachPropertyImpl(visitor, true, ref state, depth + 1);
            }
        }

        /// <summary>
        /// Indicates that this context can be shared and cannot participate in the <c>PushContext</c>/<c>PopContext</c>
        /// sequence any more. It will be used as the after-yield context of an iterator. Note that sharable
        /// contexts are not recyclable.
        /// </summary>
        public bool IsSharable
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes the common parts of a subclass.
        /// </summary>
        internal LoggingContext(LoggingBackend backend, LoggingContextKind kind)
        {
            Backend = backend;
            Kind = kind;
            DescriptionBuilder = Backend.ContextStringBuilderPool.GetInstance();
        }

        /// <summary>
        /// Gets or sets the parent context of the current context. This is the context
        /// as it was defined when the context was opened, not necessarily the context
        /// in which the context began. For non-suspendable contexts, it is normally also
        /// the activation context.
        /// </summary>
        public LoggingContext ParentContext
        {
            get { return this.parentContext; }
            protected set
            {
                parentContext = value;
                if (value != null)
                {
                    if (value.properties != null && value.properties.Length > 0)
                    {
                        this.nearestAncestorWithProperties = value;
                    }
                    else
                    {
                        this.nearestAncestorWithProperties = value.nearestAncestorWithProperties;
                    }
                }
                else
                {
                    this.nearestAncestorWithProperties = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the current activation context of the current context. This is the actual context
        /// in which the code described by this context is running. It is the context in which write() functions
        /// should be called.
        /// </summary>
        /// <remarks>
        /// For synchronous contexts, the returned value may be different than ParentContext because child contexts
        /// may have been pushed into the context within the logging context represented by the current object
        /// (in such case, the property returns the last child context that was pushed). The PopContext method
        /// should ensure that, upon completion of the logging context represented by the current object, the
        /// activation context is restored to the value of the ParentContext property.
        ///
        /// For asynchronous contexts, the returned value may be different than ParentContext because the
        /// logging context represented by the current object may have been pushed onto the asynchronous stack
        /// and another context may have been pushed onto the synchronous stack. For example, asynchronous contexts
        /// for asynchronous methods cannot inherit from the context represented by the context returned, but should 
        /// register into the thread-local stack (and not the asynchronous stack) using the 
        /// LoggingServices.PushThreadLoggingContext(LoggingContext) method. Note that the semantics of inheritance can be
        /// specialized for each kind of asynchronous context.
        /// </remarks>
        public LoggingContext ActivationContext
        {
            get;
            protected set;
        }

        internal LoggingContext AsyncLocalParent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the indent level of the current context. This property is read in
        /// systematically before starting writing log entries. The default value is like the
        /// one of the parent, but should be adjusted by the client.
        /// </summary>
        public int IndentLevel { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the context has been disposed. Disposed contexts
        /// are never to be reutilized. However, disposing a context is an optional
        /// feature of the library (in the sense that if it is not disposed, the final code will work
        /// as expected).
        /// </summary>
        public bool IsDisposed { get; private set; }

        int ILoggingContext.RecycleId => this.recycleId;

        private protected void GenerateId(bool isRoot)
        {
            void GenerateGlobalId()
            {
                this.id = LoggingServices.GetNextGlobalId();
                this.IdGenerationStrategy = ContextIdGenerationStrategy.Global;
            }

            if (isRoot)
            {
                GenerateGlobalId();
                return;
            }

            switch (this.Backend.Options.ContextIdGenerationStrategy)
            {
                case ContextIdGenerationStrategy.Default:
                    this.id = -1L;
                    this.IdGenerationStrategy = ContextIdGenerationStrategy.Global;
                    break;

                case ContextIdGenerationStrategy.Global:
                    GenerateGlobalId();
                    break;

                case ContextIdGenerationStrategy.Hierarchical:
                    // If this is the root context, the ID shoud be global.
                    if (this.parentContext == null || this.parentContext.Kind == LoggingContextKind.Root ||
                        this.SyntheticParentId != null || this.SyntheticRootId != null)
                    {
                        GenerateGlobalId();
                        break;
                    }
                    else
                    {
                        this.id = this.GetNextChildId();
                        this.IdGenerationStrategy = ContextIdGenerationStrategy.Hierarchical;
                        break;
                    }

                default:
                    throw new AssertionFailedException("Invalid value for this.Backend.Options.ContextIdGenerationStrategy.");
            }
        }

        internal long GetNextChildId()
        {
            return Interlocked.Increment(ref this.parentContext.nextChildId);
        }

        /// <summary>
        /// Gets the unique identifier for this context.
        /// This may be a global unique Id, a local virtual Id or a local Id,
        /// depending of the value of <see cref="LoggingOptions.ContextIdGenerationStrategy" />.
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

        /// <summary>
        /// Gets the way the <see cref="Id"/> property is generated.
        /// </summary>
        public ContextIdGenerationStrategy IdGenerationStrategy { get; private set; }

        /// <inheritdoc />
        public virtual string SyntheticRootId => null;

        /// <inheritdoc />
        public virtual string SyntheticParentId => null;

        /// <summary>
        /// Gets the 
        /// Id that is the same accross process boundaries. This property is computed lazily, and it is not null
        /// only for contexts that are running within an activity. In case of a running activity, the property also
        /// computes the synthetic Id of the running activity.
        /// </summary>
        public string SyntheticId
        {
            get
            {
                if ( this.syntheticId == null )
                {
                    var stringBuilder = this.ThreadContext.SyntheticIdStringBuilder;
                    stringBuilder.Clear();
                    this.Backend.Options.SyntheticIdFormatter.WriteContextId( stringBuilder, this );
                    this.syntheticId = stringBuilder.ToString();
                }

                return this.syntheticId;
            }
        }
        
        /// <summary>
        /// Gets the <see cref="SyntheticId" /> but doesn't evaluate it if it has not yet been evaluated.
        /// </summary>
        internal string SyntheticIdLazy => this.syntheticId;

       /// <summary>
        /// Gets or sets the assembly that is building this context.
        /// </summary>
        /// <value>
        /// The <see cref="PostSharp.Serialization.SourceInfo"/> instance.
        /// </value>
        public LoggingTypeSource Source { get; protected set; }

        /// <summary>
        /// Gets or sets the name of the method that builds this context.
        /// </summary>
        /// <value>
        /// The name of the method.
        /// </value>
        public string MemberName { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether the context is indented or not. The default value
        /// is not set (meaning nobody touches this property). The client has the responsibility
        /// to set it to false when there is no indentation (the level is still kept should we want
        /// to go back to indentation. But IndentLevel + IsIndented = 0 is the overhead-free value.
        /// </summary>
        internal bool IsIndented
        {
            get;
            private set;
        }

        internal void Indent()
        {
            if (this.IsIndented)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The context {0} is already indented.", this));
            }

            this.IsIndented = true;
            this.IndentLevel++;
        }

        internal bool Unindent()
        {
            if (this.IsIndented)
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

        internal void PushContext( bool resuming )
        {
            var threadContext = this.ThreadContext;
            this.ActivationContext = threadContext.PushThreadLocalContext( this );
            var contextToInherit = threadContext.PushAsyncLocalContext(this) ?? threadContext;
            if (!resuming)
            {
                this.ParentContext = contextToInherit;
            }
        }

        internal void PopContext()
        {
            var threadContext = this.ThreadContext;
            threadContext.PopThreadLocalContext( this );
            threadContext.PopAsyncLocalContext(this);
        }

        /// <summary>
        /// Clears all the fields of the object. The client should call this method when a context is
        /// disposed, but this is optional (there is just a slight performance penalty if the client does
        /// not call this method). The method does only the sensible thing, but from a performance point
        /// of view only (the code should work if a broken context is reutilized in a different way). Furthermore,
        /// it is not needed to call this method twice. Once only, when the client is completely done with the
        /// context or when the client wants to reutilized the context in a different way.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            this.IsDisposed = true;
            this.nearestAncestorWithProperties = null;
            parentContext = null;
            this.ActivationContext = null;
            IsIndented = false;
            DescriptionBuilder?.Clear();
            Description = null;
            MemberName = null;
            Source = null;
            id = 0;
            this.recycleId++;
            this.properties = null;
            this.syntheticId = null;
            this.nextChildId = 0;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// This method is called when we want to push a disposed context onto the stack.
        /// It should make sure that the context is usable and reset any delayed behavior.
        /// all recyclable contexts must call this at push time.
        /// </summary>
        internal void Recycle()
        {
            if ( this.IsSharable )
            {
                throw new InvalidOperationException( "This context cannot be reused because it has been shared." );
            }

            // note: reactivate this context.
            IsDisposed = false;
        }

        /// <summary>
        /// Gets the backend to which this context belongs.
        /// </summary>
        public LoggingBackend Backend { get; }

        /// <summary>
        /// Gets the current description of the activity.
        /// </summary>
        /// <remarks>
        /// This property is not set if <see cref="IsSharable"/> is false. Call <see cref="MakeSharable"/> to
        /// make the property available.
        /// </remarks>
        public UnsafeString Description { get; private set; }

        /// <summary>
        /// Marks that the description has been completed.
        /// </summary>
        internal void EndDescription()
        {
            this.Description = this.DescriptionBuilder.ToUnsafeString();

            if (this.IsSharable)
            {
                this.Description.MakeImmutable();
                this.Backend.ContextStringBuilderPool.ReturnInstance(this.DescriptionBuilder);
                this.DescriptionBuilder = null;
            }
        }

        internal UnsafeStringBuilder DescriptionBuilder { get; private set; }

        /// <summary>
        /// Gets the <see cref="LoggingContextKind"/>.
        /// </summary>
        public LoggingContextKind Kind { get; }
        
        /// <summary>
        /// Gets a boolean indicating whether the logs and activite of the current context
        /// are hidden.
        /// </summary>
        /// <value>
        /// <c>true</c> if the context is hidden, otherwise <c>false</c>.
        /// </value>
        /// <remarks>
        /// <para>This value is inherited from the parent context and can only change to
        /// <c>true</c> if it was <c>false</c> in the parent context.</para>
        /// </remarks>
        public virtual bool IsHidden => false;

        /// <summary>
        /// Creates a new record builder.
        /// </summary>
        /// <param name="logRecordInfo">Information about the source and level of this log record.</param>
        /// <param name="logMemberInfo">Information about the caller (the value passed in this parameter is not propagated to child contexts). Should be set only for logging contexts that are not aspects.</param>
        /// <returns>A new <see cref="LogRecordBuilder"/> instance.</returns>
        public LogRecordBuilder GetRecordBuilder(ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
            return this.ThreadContext.GetRecordBuilder( this, ref logRecordInfo, ref logMemberInfo );
        }

        /// <summary>
        /// Creates a new record builder.
        /// </summary>
        /// <param name="recordInfo">Information about the source and level of this log record.</param>
        /// <returns>A new <see cref="LogRecordBuilder"/> instance.</returns>
        public LogRecordBuilder GetCustomRecordBuilder( ref CustomLogRecordInfo recordInfo )
        {
            return this.ThreadContext.GetCustomRecordBuilder( this, ref recordInfo );
        }

        /// <summary>
        /// Marks that this object should not be Disposed (or Reset) any more. This is possible only
        /// for contexts that represent activities and is done before a context starts and passes its
        /// logging context onto child code.
        /// </summary>
        /// <remarks>
        /// <para>Note that the <see cref="DescriptionBuilder"/> cannot be used anymore.</para>
        ///</remarks>
        public void MakeSharable()
        {
            if (!this.IsSharable)
            {
                this.IsSharable = true;

                if ( this.Description != null )
                {
                    this.Description.MakeImmutable();
                    this.DescriptionBuilder.Dispose();
                    this.DescriptionBuilder = null;
                }
            }
        }
        
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public sealed override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("{");
            this.ToString(sb);
            sb.Append("}");

            return sb.ToString();
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        protected virtual void ToString(StringBuilder stringBuilder)
        {
            stringBuilder.Append(this.GetType().Name);
            stringBuilder.Append(' ');

            if (this.Id != 0)
            {
                stringBuilder.Append("Id=");
                stringBuilder.Append(this.Id);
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
            stringBuilder.Append(this.IsDisposed);
            stringBuilder.Append(", ThreadContext.Id=");
            stringBuilder.Append(this.ThreadContext.Id);            
        }

        /// <summary>
        /// Sets a <i>wait-for</i> dependency between the current context and an activity. This indicates that
        /// the current context is waiting for another activity to complete.
        /// </summary>
        /// <param name="waited">The activity on which the current context is waiting.</param>
        public virtual void SetWaitDependency(object waited)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a <see cref="CorrelationCookie"/> that can be passed to a child asynchronous context,
        /// making the parent-child relationship correctly registered in logs.        
        /// </summary>
        /// <seealso cref="SetCorrelation" />
        public virtual CorrelationCookie CreateCorrelationCookie()
        {
            return CorrelationCookie.Null;
        }

        /// <summary>
        /// Aligns the the current logging context with another logging context
        /// to ensure all relevant logs will be correlated, i.e. grouped and displayed together.
        /// </summary>
        /// <param name="correlationCookie">A correlation <see cref="CorrelationCookie" /> returned by the
        /// <see cref="CreateCorrelationCookie"/> method that is called in the context of the parent context.</param>
        public virtual void SetCorrelation( CorrelationCookie correlationCookie )
        {
            
        }

        internal void Open(LoggingTypeSource typeSource, ThreadLoggingContext threadLoggingContext, LoggingProperty[] properties )
        {
            this.properties = properties;
        }
    }
}
