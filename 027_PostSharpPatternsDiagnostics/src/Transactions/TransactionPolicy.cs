/*
 * Holds one transaction policy, read from a "policy" XML element or built from a sampling
 * expression alone. It decides whether a transaction matches (type name plus an "if" expression)
 * and whether it is sampled (a "sample" expression), and it evaluates any other attribute as an
 * expression on opening or closing. Expressions are compiled lazily on first use against a model
 * type chosen at runtime through reflection. Compiled delegates are cached in fields or in a
 * concurrent dictionary. IsPolicyEnabled is shared state: any non-throwing compile or evaluation
 * failure clears it, and from then on Matches returns false.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Transactions.Model;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    internal sealed class TransactionPolicy : ITransactionPolicy
    {

        /// <summary>
        /// Configuration and expression errors are logged under the "Meta" category of the
        /// TransactionPolicySelector type.
        /// </summary>
        static readonly LogSource logSource = LogSource.Get( typeof(TransactionPolicySelector), "Meta" );
        private readonly XElement xmlElement;
        private readonly ExpressionCompiler expressionCompiler;
        /// <summary>
        /// Compiled from matchExpression on the first Matches call that reaches it and reused
        /// afterwards. It stays null until then.
        /// </summary>
        private Func<TransactionProperties, bool>? matchCompiledExpression;
        private Func<TransactionProperties, bool>? samplingCompiledExpression;
        private readonly string? matchExpression;
        private readonly string? samplingExpression;
        private readonly string? transactionType;
        /// <summary>
        /// Compiled delegates for extra attributes, keyed by attribute name. Each value is a
        /// Func&lt;TransactionProperties,T&gt; or a Func&lt;LoggingTransaction,T&gt;, depending on
        /// which Evaluate method compiled it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Delegate> extendedExpressions = new();
        /// <summary>
        /// Starts true. It is set false by an untyped policy with both expressions, or by any
        /// non-throwing compile or evaluation failure, and nothing here sets it back to true.
        /// </summary>
        public bool IsPolicyEnabled { get; private set; } = true;

        /// <summary>
        /// Builds a policy from a sampling expression only: there is no XML element, match
        /// expression, type or Name, and Verbosity is not assigned.
        /// </summary>
        public TransactionPolicy( string? samplingExpression )
        {
            this.samplingExpression = samplingExpression;
        }

        public TransactionPolicy( LoggingBackend backend, XElement xmlElement, ExpressionCompiler expressionCompiler, bool throwing )
        {
            if ( xmlElement.Name != "policy" )
            {
                throw new ArgumentOutOfRangeException( nameof( xmlElement ), "The element name is expected to be 'policy'." );
            }

            this.xmlElement = xmlElement;
            this.expressionCompiler = expressionCompiler;
            // The explicit string? conversion on XAttribute yields null when the attribute is
            // absent, so missing attributes become null rather than throwing.
            this.matchExpression = (string?) xmlElement.Attribute( "if" );
            this.samplingExpression = (string?) xmlElement.Attribute( "sample" );
            this.Name = (string?) xmlElement.Attribute( "name" );
            this.transactionType = (string?) xmlElement.Attribute( "type" );

            // Example: if="a" sample="b" with no type trips this check, but if="a" alone without a
            // type does not, so an untyped policy may still carry one expression.
            if ( !string.IsNullOrWhiteSpace( this.matchExpression ) && !string.IsNullOrWhiteSpace( this.samplingExpression )
                                                                    && string.IsNullOrEmpty( this.transactionType ) )
            {
                // With throwing set, construction fails. Otherwise the policy is built but
                // disabled, so Matches returns false for every transaction.
                if ( throwing )
                {
                    throw new ArgumentOutOfRangeException( nameof( xmlElement ),
                                                           "The 'type' attribute is not defined in policy, but it defines an expression. Only the default policy can be untyped." );
                }

                logSource.Error.Write( FormattedMessageBuilder.Formatted(
                                           "The 'type' attribute is not defined in policy, but it defines an expression. Only the default policy can be untyped.. The policy will be disabled." ) );

                this.IsPolicyEnabled = false;
            }

            // Verbosity is read from the optional verbosity child element, and FromXml receives
            // null when that element is absent.
            this.Verbosity = backend.CreateVerbosityConfiguration();
            this.Verbosity.FromXml( xmlElement.Element( "verbosity" ) );
        }

        public string? Name { get; }

        private bool Matches( in TransactionProperties properties, bool throwing, string? expression, ref Func<TransactionProperties, bool>? compiledExpression, bool isSamplingExpression)
        {
            // A null expression imposes no condition, so the check passes.
            if ( expression != null )
            {
                // The ref parameter lets the caller's cache field receive the compiled delegate.
                // The default value is true, so a failed compile yields a delegate that always
                // returns true.
                if ( compiledExpression == null )
                {
                    compiledExpression = this.GetOpenTransactionExpression( properties.Data.Metadata, expression, true, throwing, isSamplingExpression );
                }

                // This check comes after compiling because a failed non-throwing compile disables
                // the policy; without it the always-true fallback delegate would accept every
                // transaction.
                if ( !this.IsPolicyEnabled )
                {
                    return false;
                }

                return compiledExpression( properties );
            }

            return true;
        }

        public bool Matches( in TransactionProperties properties, bool throwing )
        {
            if ( !this.IsPolicyEnabled )
            {
                return false;
            }

            // The type comparison ignores case, so type="Request" matches metadata named
            // "request". Null metadata gives a null name, which fails whenever a type is set.
            if ( this.transactionType != null && !string.Equals( properties.Data.Metadata?.Name, this.transactionType, StringComparison.OrdinalIgnoreCase ) )
            {
                return false;
            }

            if ( !this.Matches( in properties, throwing, this.matchExpression, ref this.matchCompiledExpression, false ) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A whitespace-only sample attribute counts as a condition here, while the constructor's
        /// check treats it as absent.
        /// </summary>
        public bool HasSamplingCondition => !string.IsNullOrEmpty( this.samplingExpression );

        /// <summary>
        /// There is no up-front IsPolicyEnabled check: with no sampling expression this returns
        /// true even when the policy is disabled.
        /// </summary>
        public bool MatchesSampling( in TransactionProperties properties, bool throwing )
        {
            if ( !this.Matches( in properties, throwing, this.samplingExpression, ref this.samplingCompiledExpression, true ) )
            {
                return false;
            }

            return true;
        }

        public LoggingVerbosityConfiguration Verbosity { get; }

        /// <summary>
        /// No payload gives default(T). Without metadata the payload is cast straight to T;
        /// otherwise the metadata converts it into the expression model.
        /// </summary>
        private static T? GetTypedData<T>( TransactionProperties properties )
            => properties.Data.Data is null ? default : (properties.Data.Metadata is null ? (T) properties.Data.Data : properties.Data.Metadata.GetExpressionModel<T>( properties.Data.Data ));

        /// <summary>
        /// The model type comes from the metadata seen on the first compile (object when null).
        /// Because callers cache the result, later transactions reuse that model type.
        /// </summary>
        private Func<TransactionProperties, T> GetOpenTransactionExpression<T>( LogEventMetadata? metadata, string expression, T defaultValue, bool throwing,
                                                                                bool isSamplingExpression )
        {
            var modelType = metadata?.ExpressionModelType ?? typeof(object);

            // Reflection closes the generic method over a type known only at runtime. Exceptions
            // thrown inside it arrive wrapped in TargetInvocationException.
            return (Func<TransactionProperties, T>)this.GetType()
                                                       .GetMethod( nameof(this.GetOpenTransactionExpressionGeneric), BindingFlags.NonPublic | BindingFlags.Instance )
                                                       !.MakeGenericMethod( modelType, typeof(T) )
                                                       .Invoke( this, new object[] { expression, defaultValue!, throwing, isSamplingExpression } );
        }

        private Func<TransactionProperties, TValue> GetOpenTransactionExpressionGeneric<TModel, TValue>( string expression, TValue defaultValue, bool throwing,
                                                                                                         bool isSamplingExpression )
        {
            try
            {
                // The compiled user expression receives a wrapper of the properties and the typed
                // payload, which is rebuilt on every call.
                var userExpression = this.expressionCompiler.CompileExpression<OpenTransactionExpressionModel<TModel?>, TValue>( expression, defaultValue, isSamplingExpression );

                return properties =>
                {
                    var typedData = GetTypedData<TModel>( properties );
                    return userExpression( new OpenTransactionExpressionModel<TModel?>( in properties, typedData ) );
                };
            }
            catch ( Exception exception ) when ( !throwing )
            {
                logSource.Error.Write(
                    FormattedMessageBuilder.Formatted( "Cannot compile the expression {expression}. The policy will be disabled.", expression ),
                    exception );

                this.IsPolicyEnabled = false;
                return _ => defaultValue;
            }
        }

        private Func<LoggingTransaction, T> GetCloseTransactionExpression<T>( LogEventMetadata? metadata, string expression, T defaultValue, bool throwing )
        {
            var modelType = metadata?.ExpressionModelType ?? typeof(object);

            return (Func<LoggingTransaction, T>)this.GetType()
                                                    .GetMethod( nameof(this.GetCloseOpenTransactionExpressionGeneric), BindingFlags.NonPublic | BindingFlags.Instance )
                                                    !.MakeGenericMethod( modelType, typeof(T) )
                                                    .Invoke( this, new object[] { expression, defaultValue!, throwing } );
        }

        /// <summary>
        /// Mirrors the open-transaction variant for closing: it passes false for the sampling flag
        /// and reads the properties from the transaction.
        /// </summary>
        private Func<LoggingTransaction, TValue> GetCloseOpenTransactionExpressionGeneric<TModel, TValue>( string expression, TValue defaultValue, bool throwing )
        {
            try
            {
                var userExpression =
                    this.expressionCompiler.CompileExpression<CloseTransactionExpressionModel<TModel?>, TValue>( expression, defaultValue, false );

                return transaction =>
                {
                    var typedData = GetTypedData<TModel>( transaction.Properties );

                    return userExpression( new CloseTransactionExpressionModel<TModel?>( transaction, typedData ) );
                };
            }
            catch ( Exception exception ) when ( !throwing )
            {
                logSource.Error.Write(
                    FormattedMessageBuilder.Formatted( "Cannot compile the expression {expression}. The policy will be disabled.", expression ), exception );

                this.IsPolicyEnabled = false;
                return _ => defaultValue;
            }
        }

        /// <summary>
        /// Reads a raw attribute without compiling it. On the sampling-only policy the null element
        /// yields defaultValue.
        /// </summary>
        public string? GetExtendedProperty( string name, string? defaultValue = null )
        {
            return this.xmlElement?.Attribute( name )?.Value ?? defaultValue;
        }

        T ITransactionPolicy.EvaluateExtendedOpenExpression<T>( string propertyName, in TransactionProperties transactionProperties, T defaultValue,
                                                                            ExtendedTransactionExpressionOptions options )
            => this.EvaluateExtendedOpenExpression( propertyName, in transactionProperties, defaultValue, options );

        public T EvaluateExtendedOpenExpression<T>( string name, in TransactionProperties transactionProperties, T defaultValue,
                                                    ExtendedTransactionExpressionOptions options = ExtendedTransactionExpressionOptions.None )
        {
            var attribute = this.xmlElement.Attribute( name );

            if ( attribute == null )
            {
                return defaultValue;
            }

            // Fallback governs evaluation errors: when set they propagate to the caller, and when
            // clear they are logged, the policy disabled and defaultValue returned.
            // ThrowIfCannotParse governs compile errors.
            var fallback = (options & ExtendedTransactionExpressionOptions.Fallback) != 0;

            var throwing = (options & ExtendedTransactionExpressionOptions.ThrowIfCannotParse) != 0;

            // Each attribute name is compiled once. If two threads race, TryAdd keeps the first
            // stored delegate, while this call still uses its own.
            if ( !this.extendedExpressions.TryGetValue( name, out var expression ) )
            {
                expression = this.GetOpenTransactionExpression( transactionProperties.Data.Metadata, attribute.Value, defaultValue, throwing, false );
                this.extendedExpressions.TryAdd( name, expression );
            }

            try
            {
                // The cast succeeds only if the cached delegate was compiled by the open variant
                // with the same T.
                return ((Func<TransactionProperties, T>) expression)( transactionProperties );
            }
            catch ( Exception exception ) when ( !fallback )
            {
                logSource.Error.Write(
                    FormattedMessageBuilder.Formatted( "Cannot evaluate the expression {expression}. The policy will be disabled.", attribute.Value ), exception );

                this.IsPolicyEnabled = false;
                return defaultValue;
            }
        }

        public T EvaluateExtendedCloseExpression<T>( string name, LoggingTransaction transaction, T defaultValue,
                                                     ExtendedTransactionExpressionOptions options = ExtendedTransactionExpressionOptions.None )
        {
            var attribute = this.xmlElement.Attribute( name );

            if ( attribute == null )
            {
                return defaultValue;
            }

            var fallback = (options & ExtendedTransactionExpressionOptions.Fallback) != 0;
            var throwing = (options & ExtendedTransactionExpressionOptions.ThrowIfCannotParse) != 0;

            // Shares the same cache with the open variant, keyed by name alone.
            if ( !this.extendedExpressions.TryGetValue( name, out var expression ) )
            {
                expression = this.GetCloseTransactionExpression( transaction.Properties.Data.Metadata, attribute.Value, defaultValue, throwing );
                this.extendedExpressions.TryAdd( name, expression );
            }

            try
            {
                return ((Func<LoggingTransaction, T>) expression)( transaction );
            }
            catch ( Exception exception ) when ( !fallback )
            {
                logSource.Error.Write(
                    FormattedMessageBuilder.Formatted( "Cannot evaluate the expression {expression}. The policy will be disabled.", attribute.Value ), exception );

                this.IsPolicyEnabled = false;
                return defaultValue;
            }
        }
    }
}
