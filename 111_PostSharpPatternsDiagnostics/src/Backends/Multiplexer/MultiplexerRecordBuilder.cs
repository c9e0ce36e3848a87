/*
 * Fans one log record out to the record builders of several child backends, keeping one builder
 * per backend at the same index as that backend. BeginRecord and BeginCustomRecord decide for each
 * child whether it is enabled for the record's level. They then open the child record in that
 * child's own context and pass the multiplex event data produced by one child on as input to the
 * next enabled child. Each later call (parameters, return value, exception, custom text, Complete)
 * reaches only children whose flag in isChildEnabled is still set. Any exception from a child is
 * reported through LoggingServices.OnInternalException and clears that child's flag for the rest
 * of the record. Reset and Dispose go to every child builder regardless of the flag.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Patterns.Formatters;
using PostSharp.Reflection;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerRecordBuilder : LogRecordBuilder
    {
        /// <summary>
        /// Child builders in the same order as multiplexerBackend.Backends; the code assumes index
        /// i here matches backends[i], source.Sources[i] and the thread context's ChildContexts[i].
        /// </summary>
        private readonly LogRecordBuilder[] builders;
        /// <summary>
        /// Kept alongside the builders so that each reported internal exception is attributed to
        /// the backend at the same index.
        /// </summary>
        private readonly LoggingBackend[] backends;
        /// <summary>
        /// Per-record state shared by every forwarding method. It is written for every child at the
        /// start of each record and cleared for a child on its first failure, so that child
        /// receives no further calls until the next record begins.
        /// </summary>
        private readonly bool[] isChildEnabled;

        /// <summary>
        /// If a backend's CreateRecordBuilder throws, its slot gets a NullRecordBuilder, so no slot
        /// is ever null and later loops need no null checks. For example, with three backends where
        /// the second throws, builders holds [b0, NullRecordBuilder, b2] and the failure is
        /// reported against the second backend.
        /// </summary>
        public MultiplexerRecordBuilder( MultiplexerBackend multiplexerBackend )
        {
            this.backends = new LoggingBackend[multiplexerBackend.Backends.Count];
            this.builders = new LogRecordBuilder[multiplexerBackend.Backends.Count];
            this.isChildEnabled = new bool[multiplexerBackend.Backends.Count];

            for ( int i = 0; i < multiplexerBackend.Backends.Count; i++ )
            {
                try
                {
                    this.builders[i] = multiplexerBackend.Backends[i].CreateRecordBuilder();
                }
                catch ( Exception exception )
                {
                    this.builders[i] = new NullRecordBuilder();
                    LoggingServices.OnInternalException( exception, multiplexerBackend.Backends[i] );
                }

                // Stored even when builder creation failed, so later reports for this index still
                // name the right backend.
                this.backends[i] = multiplexerBackend.Backends[i];
            }
        }

        /// <summary>
        /// The multiplexer writes no output of its own; records reach output only through the child
        /// builders that Complete forwards to.
        /// </summary>
        protected override void EmitRecord()
        {
        }

        public override void BeginRecord(
            LoggingContext context,
            ref LogRecordInfo recordInfo,
            ref LogMemberInfo memberInfo )
        {
            // These casts require the multiplexer's own context, type source and thread context
            // types; any other type throws InvalidCastException here, before any child is touched.
            var multiplexerContext = (IMultiplexerLoggingContext) context;
            var source = (MultiplexerTypeSource) memberInfo.Source!;
            var multiplexerThreadContext = (MultiplexerThreadLoggingContext) memberInfo.ThreadContext!;

            base.BeginRecord( context, ref recordInfo, ref memberInfo );

            // Chains event data between children: the first enabled child gets default, and each
            // later enabled child gets the output of the last child that began successfully. With
            // children 0 and 2 enabled and 1 disabled, child 2 receives child 0's output. If child
            // 0 throws, the assignment below is skipped and child 2 receives default.
            LogEventData multiplexeEventData = default;

            for ( int i = 0; i < this.builders.Length; i++ )
            {
                var childSource = source.Sources[i];

                bool isEnabled;
                try
                {
                    // A child whose IsEnabled throws is treated as disabled for this record rather
                    // than aborting the other children.
                    isEnabled = childSource.IsEnabled( recordInfo.Options.Level );
                }
                catch ( Exception exception )
                {
                    isEnabled = false;
                    LoggingServices.OnInternalException( exception, this.backends[i] );
                }

                // Written for every child on every record, so a flag cleared by a failure in the
                // previous record does not carry over.
                this.isChildEnabled[i] = isEnabled;

                if ( isEnabled )
                {
                    // Rebases the member info onto the child's own type source and the child's
                    // thread context at the same index.
                    var childMemberInfo = memberInfo.WithLoggingSourceLocalState( childSource, multiplexerThreadContext.ChildContexts[i] );

                    try
                    {
                        this.builders[i].SetInputMultiplexEventData( multiplexeEventData );
                        this.builders[i]
                            .BeginRecord( multiplexerContext.GetOrOpenChildContext( i ), ref recordInfo, ref childMemberInfo );
                        multiplexeEventData = this.builders[i].GetOutputMultiplexEventData();
                    }
                    catch ( Exception exception )
                    {
                        // A child that fails while beginning gets no further calls for this
                        // record.
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void BeginCustomRecord( LoggingContext context, ref CustomLogRecordInfo recordInfo )
        {
            var multiplexerContext = (IMultiplexerLoggingContext) context;
            var source = (MultiplexerTypeSource) recordInfo.Source;

            base.BeginCustomRecord( context, ref recordInfo );

            LogEventData multiplexeEventData = default;

            // Force handling applies only when the level carries the force flag and the context
            // has a defined transaction; otherwise every child is checked through IsEnabled with
            // force stripped.
            var hasForce = recordInfo.Level.HasForce() && context.DefinedTransaction != null;

            for ( int i = 0; i < this.builders.Length; i++ )
            {
                var childSource = source.Sources[i];

                bool isEnabled;
                LogLevel level;
                try
                {
                    // The cast assumes the defined transaction is a MultiplexerTransaction. A
                    // child with an open child transaction is enabled without asking its source
                    // and keeps the level including force. Other children get the level without
                    // force.
                    if ( hasForce && ((MultiplexerTransaction) context.DefinedTransaction!).HasChildTransaction( i ) )
                    {
                        // If a transaction was opened successfully on child i, then it is enabled, because we
                        // have the transaction requirement flag for it.
                        isEnabled = true;
                        level = recordInfo.Level;
                    }
                    else
                    {
                        level = recordInfo.Level.WithoutForce();
                        isEnabled = childSource.IsEnabled( level );
                    }
                }
                catch ( Exception exception )
                {
                    isEnabled = false;
                    // Assigned only for definite assignment; the child is disabled, so this level
                    // is never used.
                    level = default;
                    LoggingServices.OnInternalException( exception, this.backends[i] );
                }

                this.isChildEnabled[i] = isEnabled;

                if ( isEnabled )
                {
                    // Builds a per-child copy of the record info carrying the child's source and
                    // the level chosen above.
                    var customRecordInfo = recordInfo.Update( childSource, level );

                    try
                    {
                        this.builders[i].SetInputMultiplexEventData( multiplexeEventData );
                        this.builders[i]
                            .BeginCustomRecord( multiplexerContext.GetOrOpenChildContext( i ), ref customRecordInfo );
                        multiplexeEventData = this.builders[i].GetOutputMultiplexEventData();
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        /// <summary>
        /// Like every forwarding method below, this visits children in index order and skips
        /// disabled ones. A child that throws is reported and disabled without stopping the loop
        /// for the remaining children.
        /// </summary>
        public override void WriteCustomString( ArraySegment<char> str )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.WriteCustomString( str );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void WriteCustomParameter<T>(
            int index,
            ArraySegment<char> parameterName,
            T value,
            IFormatter<T>? formatter )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.WriteCustomParameter<T>( index, parameterName, value, formatter );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void SetThis<T>( T value, IFormatter<T>? formatter )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetThis<T>( value, formatter );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void SetParameter<T>(
            int index,
            string? parameterName,
            ParameterKind parameterKind,
            string? typeName,
            T value,
            IFormatter<T>? formatter )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetParameter<T>( index, parameterName, parameterKind, typeName, value, formatter );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void SetTypeGenericParameter<T>( int index )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetTypeGenericParameter<T>( index );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void SetMethodGenericParameter<T>( int index )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetMethodGenericParameter<T>( index );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        /// <summary>
        /// CharSpan overload of the custom text call; it shares the same enabled flags as the
        /// ArraySegment overload.
        /// </summary>
        public override void WriteCustomString( in CharSpan str )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.WriteCustomString( in str );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void WriteCustomParameter<T>(
            int index,
            in CharSpan parameterName,
            T value,
            in CustomLogParameterOptions options,
            IFormatter<T>? formatter )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.WriteCustomParameter<T>( index, in parameterName, value, in options, formatter );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        public override void SetReturnValue<T>(
            int index,
            string? returnValueName,
            string? typeName,
            T value,
            IFormatter<T>? formatter )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetReturnValue<T>( index, returnValueName, typeName, value, formatter );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        /// <summary>
        /// The catch variable is named ex because the method parameter already uses the name
        /// exception in the enclosing scope.
        /// </summary>
        public override void SetException( Exception exception )
        {
            for ( int i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetException( exception );
                    }
                    catch ( Exception ex )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( ex, this.backends[i] );
                    }
                }
            }
        }

        /// <summary>
        /// Each enabled child receives the same execution time and overtime flag.
        /// </summary>
        public override void SetExecutionTime( double executionTime, bool isOvertime )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.SetExecutionTime( executionTime, isOvertime );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        internal override void SetExecutionTimeNoMultiplexer( double executionTime, bool isOvertime )
        {
            // Called by the multi-casting builder to avoid calling the cross-cutting functionality
            // several times on a same record. Don't call child builders.
        }

        /// <summary>
        /// Calls Reset2 on every builder, including disabled ones, so each child's state is
        /// cleared. A flag cleared here by a failure is rewritten at the next BeginRecord or
        /// BeginCustomRecord. The base is reset only after the children.
        /// </summary>
        protected override void Reset()
        {
            for ( int i = 0; i < this.builders.Length; i++ )
            {
                var builder = this.builders[i];

                try
                {
                    builder.Reset2();
                }
                catch ( Exception exception )
                {
                    this.isChildEnabled[i] = false;
                    LoggingServices.OnInternalException( exception, this.backends[i] );
                }
            }

            base.Reset();
        }

        /// <summary>
        /// Children are completed before the base, so each enabled child finishes its record while
        /// this builder's own state is still in place.
        /// </summary>
        public override void Complete()
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.Complete();
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }

            base.Complete();
        }

        /// <summary>
        /// Builders whose IsDisposed is already set are skipped, then the base is disposed.
        /// </summary>
        public override void Dispose()
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                var builder = this.builders[i];
                if ( !builder.IsDisposed )
                {
                    builder.Dispose();
                }
            }

            base.Dispose();
        }

        /// <summary>
        /// A child that throws here is disabled and therefore does not receive the matching
        /// EndWriteItem.
        /// </summary>
        public override void BeginWriteItem( CustomLogRecordItem item, in CustomLogRecordTextOptions options )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.BeginWriteItem( item, in options );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }

        /// <summary>
        /// Reaches only children that are still enabled, which excludes any child that failed in
        /// BeginWriteItem for this item.
        /// </summary>
        public override void EndWriteItem( CustomLogRecordItem item )
        {
            for ( var i = 0; i < this.builders.Length; i++ )
            {
                if ( this.isChildEnabled[i] )
                {
                    var builder = this.builders[i];

                    try
                    {
                        builder.EndWriteItem( item );
                    }
                    catch ( Exception exception )
                    {
                        this.isChildEnabled[i] = false;
                        LoggingServices.OnInternalException( exception, this.backends[i] );
                    }
                }
            }
        }
    }
}
