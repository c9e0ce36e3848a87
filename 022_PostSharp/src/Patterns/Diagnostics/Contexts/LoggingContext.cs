using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Backends.Configuration;
using PostSharp.Patterns.Diagnostics.Contexts.Extensions;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Filtering;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public abstract class LoggingContext : ILoggingContext, IDisposable
    {
        private long id;

        private const long lazyId = -1;

        private int recycleId;

        private LoggingContext parentContext;

        private string syntheticId;

        // Whether we own this.ExecutionContext, i.e. whether we will have to pop it at disposal
        // or not.
        private bool ownsExecutionContextData;

        /// <summary>
        /// Gets a value indicating whether this context is async (can be suspended and resumed).
        /// </summary>
        public abstract bool IsAsync { get; }

        /// <summary>
        /// Gets thread logging state.
        /// </summary>
        public abstract ThreadLoggingContext ThreadContext { get; }

        /// <summary>
        /// Gets the <see cref="LogEventData"/> corresponding the record to be created.
        /// </summary>
        /// <remarks><para>The <see cref="LogEventData.Data"/> may be <b>null</b>, in which case the log data should be considered empty.</para>
        /// <para>The <see cref="LoggingContextKind.PrimaryAndAmbient"/> flags are added to the <see cref="LogEventData.BaseAttributes"/>.</para>
        /// </remarks>
        public LogEventData EventData { get; private set; }

        /// <summary>
        /// Enumerates the properties in the current context hierarchy.
        /// The properties are visited in inverted order: last properties first.
        /// This method can be called from any thread.
        /// Stateful loggers prefer to use custom properties (<see cref="Logger.SetCustomProperty(Exception,string,object)"/>).
        /// This method is useful for more simple use cases.
        /// </summary>
        /// <typeparam name="TState">The type of the <paramref name="state"/> parameter, which typically
        /// contains additional state to be passed to the <paramref name="visitor"/> (it can be of any type that suits your needs).</typeparam>
        /// <param name="visitor">Callback method that will be executed for each property.</param>
        /// <param name="state">State to be passed to the managed visitor delegate.</param>
        /// <param name="options">Configuration options for visiting.</param>
        public void VisitProperties<TState>( [Required] ILoggingPropertyVisitor<TState> visitor, ref TState state, in LoggingPropertyVisitorOptions options = default )
        {
            LogEventData data = this.EventData;

            data.VisitProperties( visitor, ref state, options );

            if ( options.IncludeInherited )
            {
                LoggingExecutionContextData threadExecutionContext = this.ThreadContext.CurrentExecutionContextData;

                if (this.EventData != threadExecutionContext.EventData)
                {
                    // The property set has been changed in the current context.
                    VisitPropertiesInExecutionContext( threadExecutionContext, visitor, ref state, options );
                }
                else
                {
                    // Otherwise, we have to skip properties till the first context that has a different events.
                    VisitPropertiesInExecutionContext( threadExecutionContext.NearestAncestorWithProperties, visitor,
                                                       ref state, options );
                }
            }
        }

        /// <summary>
        /// Enumerates the properties in the current context hierarchy.
        /// The properties are visited in inverted order: last properties first.
        /// This method can be called from any thread.
        /// </summary>
        /// <param name="action">A delegate to be invoked for each enumerated property.</param>
        /// <param name="includeAncestors">Specifies if the values from parents contexts should also be included
        /// in the enumeration.</param>
        /// <remarks>
        /// <para>
        /// A more advanced, but more efficient alternative to use when calling this method multiple times
        /// is to create a custom implementation of <see cref="ILoggingPropertyVisitor{TState}"/>, which can be
        /// passed to <see cref="ILoggingContext.VisitProperties{TState}(ILoggingPropertyVisitor{TState},ref TState,in LoggingPropertyVisitorOptions)"/>.
        /// </para>
        /// </remarks>
        public void VisitProperties( [Required] Action<string, object> action, bool includeAncestors = true )
        {
            SimplePropertyVisitor visitor = SimplePropertyVisitor.Instance;
            LoggingPropertyVisitorOptions options =
                new LoggingPropertyVisitorOptions( false, includeAncestors, false );
            this.VisitProperties( visitor, ref action, options );
        }

        /// <summary>
        /// Enumerates the properties in the current context hierarchy.
        /// The properties are visited in inverted order: last properties first.
        /// This method can be called from any thread.
        /// </summary>
        /// <param name="visitor">A custom delegate to be invoked for each enumerated property.</param>
        /// <param name="includeAncestors">Specifies if the values from parents contexts should also be included
        /// in the enumeration.</param>
        /// <remarks>
        /// <para>
        /// A more advanced, but more efficient alternative to use when calling this method multiple times
        /// is to create a custom implementation of <see cref="ILoggingPropertyVisitor{TState}"/>, which can be
        /// passed to <see cref="ILoggingContext.VisitProperties{TState}(ILoggingPropertyVisitor{TState},ref TState,in LoggingPropertyVisitorOptions)"/>.
        /// </para>
        /// </remarks>
        [Obsolete("Use VisitProperties.")]
        public void ForEachProperty( [Required] LoggingPropertyVisitor<object> visitor, bool includeAncestors = true )
        {
            object state = null;
            this.ForEachProperty( visitor, ref state, includeAncestors );
        }

        /// <summary>
        /// Enumerates the properties in the current context hierarchy.
        /// The properties are visited in inverted order: last properties first.
        /// This method can be called from any thread.
        /// </summary>
        /// <typeparam name="T">The type of the state that should be passed to the method defined by <paramref name="visitor"/>.</typeparam>
        /// <param name="visitor">A custom delegate to be invoked for each enumerated property, with an additional state.</param>
        /// <param name="state">The state, which can be of any type depending on the use case.</param>
        /// <param name="includeAncestors">Specifies if the values from parents contexts should also be included
        /// in the enumeration.</param>
        /// <remarks>
        /// <para>
        /// A more advanced, but more efficient alternative to use when calling this method multiple times
        /// is to create a custom implementation of <see cref="ILoggingPropertyVisitor{TState}"/>, which can be
        /// passed to <see cref="ILoggingContext.VisitProperties{TState}(ILoggingPropertyVisitor{TState},ref TState,in LoggingPropertyVisitorOptions)"/>.
        /// </para>
        /// </remarks>
        [Obsolete("Use VisitProperties.")]
        public void ForEachProperty<T>( [Required] LoggingPropertyVisitor<T> visitor, ref T state, bool includeAncestors = true )
        {
            LegacyPropertyVisitor<T>.State legacyState = new LegacyPropertyVisitor<T>.State( visitor, state );
            LegacyPropertyVisitor<T> legacyVisitor = LegacyPropertyVisitor<T>.Instance;
            LoggingPropertyVisitorOptions options = new LoggingPropertyVisitorOptions( false, includeAncestors, false );
            this.VisitProperties( legacyVisitor, ref legacyState, options );
            state = legacyState.ChildState;
        }

        private static void VisitPropertiesInExecutionContext<TState>( LoggingExecutionContextData loggingExecutionContextData,
                                                                       ILoggingPropertyVisitor<TState> visitor,
                                                                       ref TState state,
                                                                       in LoggingPropertyVisitorOptions options )
        {
            if ( loggingExecutionContextData == null )
                return;

            // At this point, we want only inherited properties.
            loggingExecutionContextData.EventData.VisitProperties( visitor, ref state, options.WithOnlyInherited( true ) );

            VisitPropertiesInExecutionContext( loggingExecutionContextData.NearestAncestorWithProperties, visitor,
                                               ref state, options );
        }

        /// <summary>
        /// Gets a boolean value indicating whether ambient colleague <see cref="ILoggingContext" />
        /// can be deleted and be replaced with another instance created by some other thread.
        /// This flag must be set on primary context any time it captures an ambient colleague context,
        /// like those created by the the <see cref="AsyncExecutionFlow.WhileAsync(ILogger)" /> or
        /// <see cref="AsyncExecutionFlow.BeginAsyncExecution(ILogger)" /> methods.
        /// </summary>
        public bool IsSharable { get; private set; }

        /// <summary>
        /// The <see cref="LoggingTransaction" /> that was defined by this context, i.e.
        /// the innermost transaction that is a parent of this context.
        /// It can only be defined by a primary context, therefore an ambient context will return <b>null</b>.
        /// </summary>
        public virtual LoggingTransaction DefinedTransaction => null;

        /// <summary>
        /// The <see cref="LoggingTransaction" /> defined or resumed by this context, i.e. the innermost
        /// transaction that is the parent of this context.
        /// </summary>
        public LoggingTransaction CurrentTransaction
        {
            get
            {
                LoggingTransaction transaction = this.DefinedTransaction;

                if (transaction == null)
                {
                    LoggingExecutionContextData parent = this.ParentExecutionContextData;

                    if (parent == null)
                    {
                        return null;
                    }

                    transaction = parent.Transaction;
                }

                return transaction;
            }
        }

        internal LoggingContext( LoggingBackend backend, LoggingContextKind kind )
        {
            this.Backend = backend;
            this.Kind = kind;
            this.DescriptionBuilder = this.Backend.ContextStringBuilderPool.GetInstance();
        }

        [Obsolete("This property is now equal to ActivationContext.")]
        public LoggingContext ParentContext
        {
            get => this.parentContext;
            protected set
            {
                this.parentContext = value;
            }
        }

        /// <summary>
        /// Gets the parent context (the context that was most recently opened in the same thread).
        /// When this context is closed, the parent shall become the active context again my means of the 
        /// <see cref="LoggingBackend.CurrentContext"/> property. 
        /// </summary>
        public LoggingContext ActivationContext { get; protected set; }

        /// <summary>
        /// Gets the current indentation level.
        /// </summary>
        public int IndentLevel { get; protected set; }

        /// <summary>
        /// Gets the flag indicating whether the context is disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        int ILoggingContext.RecycleId => this.recycleId;

        private protected void GenerateId( bool isRoot )
        {
            void GenerateGlobalId()
            {
                this.id = LoggingServices.GetNextGlobalId();
                this.IdGenerationStrategy = ContextIdGenerationStrategy.Global;
            }
            
            if ( isRoot )
            {
                GenerateGlobalId();
            }
            else
            {
                switch ( this.Backend.Options.ContextIdGenerationStrategy )
                {
                    case ContextIdGenerationStrategy.Default:
                        this.id = lazyId;
                        this.IdGenerationStrategy = ContextIdGenerationStrategy.Global;
                        break;

                    case ContextIdGenerationStrategy.Global:
                        GenerateGlobalId();
                        break;

                    case ContextIdGenerationStrategy.Hierarchical:
                        {
                            var parentContext = this.ParentExecutionContextData;

                            if ( parentContext.LacksId || this.SyntheticParentId != null || this.SyntheticRootId != null )
                            {
                                // No parent has an ID, or it is synthetic, so we revert to a global ID.
                                GenerateGlobalId();
                            }
                            else
                            {
                                this.id = parentContext.GenerateChildContextId();
                                this.IdGenerationStrategy = ContextIdGenerationStrategy.Hierarchical;
                            }
                        }
                        break;

                    default:
                        throw new AssertionFailedException("Invalid value for this.Backend.Options.ContextIdGenerationStrategy.");
                }

            }
        }

        /// <summary>
        /// Gets the next ID for a child context.
        /// </summary>
        internal long GetNextChildId()
        {
            if ( this.ownsExecutionContextData )
            {
                return this.ExecutionContextData.GenerateChildContextId();
            }

            return LoggingServices.GetNextGlobalId();
        }

        /// <summary>
        /// Gets a context ID, unique within the current backend.
        /// If <see cref="LoggingBackendOptions.ContextIdGenerationStrategy"/> is <see cref="ContextIdGenerationStrategy.Hierarchical"/> for
        /// the current backend, the context ID is unique within ancestor contexts.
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

        public virtual string SyntheticRootId
        => null;

        public virtual string SyntheticParentId
        => null;

        public virtual string SyntheticId
        {
            get
            {
                this.GenerateSyntheticId();
                return this.syntheticId;
            }
        }

        private void GenerateSyntheticId()
        {
            if ( this.syntheticId == null )
            {
                UnsafeStringBuilder stringBuilder = this.ThreadContext.SyntheticIdStringBuilder;
                stringBuilder.Clear();
                this.Backend.Options.SyntheticIdFormatter.WriteContextId( stringBuilder, this );
                this.syntheticId = stringBuilder.ToString();
            }
        }


        /// <summary>
        /// Gets a <see cref="LoggingTypeSource"/> indicating a source role (such as assembly, type, method, etc...)
        /// respecting the current logging level configuration.
        /// </summary>
        public LoggingTypeSource Source { get; protected set; }

        /// <summary>
        /// Gets the method name.
        /// </summary>
        public string MemberName { get; protected set; }

        /// <summary>
        /// Gets a flag indicating whether the context has been indented since its creation.
        /// </summary>
        internal bool IsIndented { get; private set; }

        /// <summary>
        /// Indents the current context.
        /// </summary>
        internal void Indent()
        {
            if ( this.IsIndented )
            {
                throw new InvalidOperationException( $"The context {this} is already indented." );
            }

            this.IsIndented = true;
            this.IndentLevel++;
        }

        /// <summary>
        /// Unindents the current context if it is indented.
        /// </summary>
        /// <returns>True if the context has been unindented, false if it was not indented.</returns>
        internal bool Unindent()
        {
            if ( this.IsIndented )
            {
                this.ThreadContext.Unindent();
                this.IsIndented = false;
                this.IndentLevel--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pushes the current context onto the stack of open contexts.
        /// </summary>
        /// <param name="resuming">True if the context is being resumed from a suspension.</param>
        internal void PushContext( bool resuming )
        {
            ThreadLoggingContext threadContext = this.ThreadContext;
            this.ActivationContext = threadContext.PushThreadLocalContext( this );

            if ( !resuming )
            {
                this.ParentContext = this.ActivationContext;
            }
        }

        /// <summary>
        /// Pops the current context from the stack of open contexts.
        /// </summary>
        internal void PopThreadContext()
        {
            this.ThreadContext.CloseThreadLocalContext( this );
        }

        /// <summary>
        /// Must pop the execution context that has been pushed by PushExecutionContext.
        /// </summary>
        internal void PopExecutionContextData()
        {
            if ( this.ownsExecutionContextData )
            {
                this.Backend.ExecutionContextData = this.Backend.ExecutionContextData.Parent;
            }
        }

        protected virtual void Dispose( bool disposing )
        {
            this.IsDisposed = true;

            // We must have released all references in order for the garbage collector to
            // collect all the logging context of a transaction. Otherwise, the pattern is 
            // liable to a memory leak.
            this.parentContext = null;
            this.ActivationContext = null;
            this.IsIndented = false;

            // Clear strings — and not just references to strings — in order to maximize the possibility
            // of string re-use.
            this.DescriptionBuilder?.Clear();
            this.Description = null;
            
            this.MemberName = null;                        
            this.Source = null;
            this.id = default;
            this.recycleId++;
            this.EventData = default;
            this.syntheticId = null;
       }

        /// <summary>
        /// Releases all the resources held by the current context.
        /// </summary>
        public void Dispose()
        {
            this.Dispose( true );
        }

        internal virtual void Recycle()
        {
            if ( this.IsSharable )
                throw new InvalidOperationException( "This context cannot be reused because it has been shared." );

            this.IsDisposed = false;
        }

        /// <summary>
        /// Gets the <see cref="LoggingBackend"/> to which this context is attached.
        /// </summary>
        public LoggingBackend Backend { get; }

        /// <summary>
        /// Gets a context string identifying this context.
        /// </summary>
        public UnsafeString Description { get; private set; }

        internal void EndDescription()
        {
            this.Description = this.DescriptionBuilder.ToUnsafeString();

            if ( this.IsSharable )
            {
                // If the context is sharable, this guarantees that the logger pool won't be affected by additional
                // modifications of the StringBuilder.
                this.Description.MakeImmutable();

                // We can reduce the number of allocated objects by returning the string builder immediately.
                this.Backend.ContextStringBuilderPool.ReturnInstance( this.DescriptionBuilder );
                this.DescriptionBuilder = null;
            }
        }

        internal UnsafeStringBuilder DescriptionBuilder { get; private set; }

        /// <summary>
        /// Gets the <see cref="LoggingContextKind"/> that defines if this instance is a primary context or an ambient one.
        /// </summary>
        public LoggingContextKind Kind { get; }

        /// <summary>
        /// Gets a value indicating whether the current context is hidden.
        /// </summary>
        public virtual bool IsHidden
        => false;

        /// <summary>
        /// Gets the <see cref="LoggingProperty"/> collection of the current log context.
        /// </summary>
        [Obsolete("Use EventData")]
        public LoggingProperty[] Properties => this.EventData.Data as LoggingProperty[];

        /// <summary>
        /// Creates a formatter of an end-user log record.
        /// </summary>
        /// <returns>A formatter that can be used to create a log record of the indicated kind.</returns>
        public LogRecordBuilder GetRecordBuilder( ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo)
        {
            return this.ThreadContext.GetRecordBuilder( this, ref logRecordInfo, ref logMemberInfo );
        }

        /// <summary>
        /// Creates a formatter of an end-user log record.
        /// </summary>
        /// <returns>A formatter that can be used to create a log record of the indicated kind.</returns>
        public LogRecordBuilder GetCustomRecordBuilder(ref CustomLogRecordInfo recordInfo)
        {
            return this.ThreadContext.GetCustomRecordBuilder( this, ref recordInfo );
        }
        


        /// <summary>
        /// Marks this context as sharable. This flag must be set on primary context any time it uses a
        /// context recycled by thread as an ancestor.
        /// </summary>
        public void MakeSharable()
        {
            if (!this.IsSharable)
            {
                this.IsSharable = true;
                if ( this.Description != null )
                {
                    // Make description sharable, i.e. immutable. We cannot just make it a string though,
                    // because we want to keep our location and matching metadata.
                    this.Description.MakeImmutable();

                    // And dispose the StringBuilder (the string won't go away because it is referenced
                    // by this.Description).
                    this.DescriptionBuilder.Dispose();
                    this.DescriptionBuilder = null;
                }
            }
        }

        /// <summary>
        /// Returns a human-readable string that represents the current context.
        /// Format is not specified and may change at any time.
        /// </summary>
        /// <returns>A human-readable string that represents the current context.</returns>
        public sealed override string ToString()
        {

            StringBuilder builder = new StringBuilder();
            builder.Append( '{' );
            this.ToString( builder );
            builder.Append( ", Backend=" );
            builder.Append( this.Backend?.ToString() );
            builder.Append( '}' );
            return builder.ToString();
        }

        /// <summary>
        /// Returns a human-readable string that represents the current context.
        /// Format is not specified and may change at any time.
        /// </summary>
        /// <param name="stringBuilder">String builder to which the description should be appended.</param>
        /// <returns>A human-readable string that represents the current context.</returns>
        protected virtual void ToString( StringBuilder stringBuilder )
        {
            stringBuilder.Append(GetType().Name);
            stringBuilder.Append(' ');

            if ( this.Id != 0 )
            {
                stringBuilder.Append( "Id=" );
                stringBuilder.Append( this.Id );
                stringBuilder.Append( ", " );
            }

            stringBuilder.Append( "Description=\"" );

            if ( this.IsDisposed )
            {
                stringBuilder.Append( "<disposed>" );
            }
            else
            {
                stringBuilder.Append( this.Description );
            }

            stringBuilder.Append( "\", IsDisposed=" );
            stringBuilder.Append( this.IsDisposed );

            stringBuilder.Append( ", ThreadContext.Id=" );
            stringBuilder.Append(this.ThreadContext.Id);
        }

        /// <summary>
        /// Marks the current context as waiting for another context which is not yet finished.
        /// </summary>
        /// <param name="waited">The other context (or any other object) that the curren context is waiting for.</param>
        public virtual void SetWaitDependency( object waited )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a <see cref="CorrelationCookie"/> that can be passed to another thread in order
        /// to activity with another context.
        /// </summary>
        /// <returns>A <see cref="CorrelationCookie"/>.</returns>
        public virtual CorrelationCookie CreateCorrelationCookie()
        {
            return default;
        }

        /// <summary>
        /// Establishes a correlation with another context.
        /// </summary>
        /// <param name="correlationCookie">A <see cref="CorrelationCookie"/> created by the correlated context in
        /// another thread by calling <see cref="CreateCorrelationCookie"/>.</param>
        public virtual void SetCorrelation( CorrelationCookie correlationCookie )
        {

        }

        internal void Open(LoggingTypeSource typeSource, ref ThreadLoggingContext threadLoggingContext, in LogEventData data = default )
        {
            this.EventData = data;
            this.Backend.GetThreadContext( ref threadLoggingContext );
            this.ParentExecutionContextData = threadLoggingContext.CurrentExecutionContextData;
        }

        internal LoggingExecutionContextData ParentExecutionContextData { get; private set; }
        
        internal LoggingExecutionContextData ExecutionContextData { get; private protected set; }


        /// <summary>
        /// Gets the <see cref="IHierarchicalContextIdInfo"/> chain of this current.
        /// </summary>
        public IHierarchicalContextIdInfo HierarchicalContextIdInfo => this.ExecutionContextData;

        private protected void PushExecutionContextData()
        {
            // One thing we have to do is to push the context into the stack of execution context.

            // But we should avoid doing it for ephemeral contexts and contexts that cannot change anything from their parent.

            LoggingExecutionContextData parent = this.ParentExecutionContextData;
            LoggingExecutionContextData executionContext = this.GetExecutionContextData(parent, false);

            if (executionContext != null)
            {
                if ( !ReferenceEquals( executionContext.Parent, parent ) )
                {
                    throw new InvalidOperationException();
                }

                this.Backend.ExecutionContextData = executionContext;
                this.ExecutionContextData = executionContext;
                this.ownsExecutionContextData = true;
            }
            else
            {
                this.ExecutionContextData = parent;
                this.ownsExecutionContextData = false;
            }
        }

        protected virtual LoggingExecutionContextData GetExecutionContextData( LoggingExecutionContextData current, bool requireNew )
        {
            if ( requireNew || this.RequiresExecutionContextData)
            {
                LoggingExecutionContextData parent = current ?? this.Backend.ExecutionContextData;
                LoggingExecutionContextData newExecutionContext = parent.Clone();
                newExecutionContext.Parent = current;
                newExecutionContext.ContextId = this.Id;
                newExecutionContext.IdGenerationStrategy = this.IdGenerationStrategy;
                newExecutionContext.SyntheticIdParentOverride = this.SyntheticParentId;
                newExecutionContext.SyntheticIdRootOverride = this.SyntheticRootId;
                newExecutionContext.EventData = this.EventData;

                if ( current != null )
                {
                    if ( current.EventData.HasInheritedProperty )
                    {
                        newExecutionContext.NearestAncestorWithProperties = current;
                    }
                    else
                    {
                        // Otherwise we share the nearest ancestor with the parent.
                        newExecutionContext.NearestAncestorWithProperties = current.NearestAncestorWithProperties;
                    }
                }

                return newExecutionContext;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this context must push data in the logging execution context data stack.
        /// </summary>
        private bool RequiresExecutionContextData
        {
            get
            {
                if ( this.Kind == LoggingContextKind.Ephemeral )
                {
                    return false;
                }

                if ( this.HasInheritedProperties() )
                {
                    return true;
                }

                if ( this.Backend.Options.ContextIdGenerationStrategy == ContextIdGenerationStrategy.Hierarchical )
                {
                    return true;
                }

                return false;
            }
        }

        private bool HasInheritedProperties() 
        {
            return this.EventData.HasInheritedProperty;
        }
    }
}
