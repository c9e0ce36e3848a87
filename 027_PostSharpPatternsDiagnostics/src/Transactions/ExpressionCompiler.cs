/*
 * Turns user-written expression strings into typed delegates over a single input, using the
 * DynamicExpresso interpreter with lambda syntax turned off. Blank text yields a delegate that
 * returns the given default. Other text is parsed with the input bound to the name t and compiled
 * once. The result is wrapped so each evaluation is logged as an activity, and an evaluation
 * exception is replaced by the default. Parse or compile failures are logged and rethrown.
 */
using DynamicExpresso;
using PostSharp.Patterns.Diagnostics.Transactions.Model;
using System;
using System.Linq.Expressions;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    internal sealed class ExpressionCompiler
    {
        private readonly Interpreter interpreter = new (InterpreterOptions.Default & ~InterpreterOptions.LambdaExpressions);
        /// <summary>
        /// Both interpreters get Matches, but only this one also gets Random and OnceEveryXSeconds,
        /// so those names parse only in sampling expressions.
        /// </summary>
        private readonly Interpreter interpreterWithSamplingFunctions = new(InterpreterOptions.Default  & ~InterpreterOptions.LambdaExpressions);

        public ExpressionCompiler()
        {
            interpreter.SetFunction("Matches", new Func<string, string, bool>(TransactionPolicyExpressionFunctions.Matches));
            interpreterWithSamplingFunctions.SetFunction("Matches", new Func<string, string, bool>(TransactionPolicyExpressionFunctions.Matches));
            interpreterWithSamplingFunctions.SetFunction("Random", new Func<double, bool>(TransactionPolicyExpressionFunctions.Random));
            interpreterWithSamplingFunctions.SetFunction("OnceEveryXSeconds", new Func<double, string, bool>(TransactionPolicyExpressionFunctions.OnceEveryXSeconds));
        }

        static readonly LogSource logSource = LogSource.Get( typeof(ExpressionCompiler), "Meta" );

        public Func<TInput, TResult> CompileExpression<TInput, TResult>( string expression, TResult defaultValue, bool isSamplingExpression )
        {
            if ( string.IsNullOrWhiteSpace(expression ) )
            {
                // The parameter is never read, so null or whitespace text gives a constant
                // delegate without parsing or logging.
                return Expression.Lambda<Func<TInput, TResult>>( Expression.Constant( defaultValue ), Expression.Parameter( typeof( TInput ) ) ).Compile();
            }

            using ( var activity = logSource.Default.OpenActivity(
                       SemanticMessageBuilder.Semantic( nameof( CompileExpression ), "Expression", expression, "InputType", typeof(TInput), "OutputType", typeof(TResult), "Sampling", isSamplingExpression)))
            {
                Func<TInput, TResult> func;

                try
                {
                    // The expression refers to its input as t.
                    var lambda = ( isSamplingExpression ? interpreterWithSamplingFunctions : interpreter ).Parse( expression, new Parameter( "t", typeof( TInput ) ) );
                    func = lambda.Compile<Func<TInput, TResult>>();
                    activity.SetSuccess();
                }
                catch ( Exception exception )
                {
                    activity.SetException( exception );
                    // Rethrowing leaves it to callers whether a bad expression is fatal; the
                    // activity has already recorded the failure.
                    throw;
                }

                // The wrapper opens a fresh activity on every call, recording the input and then
                // either the result or the exception.
                return t =>
                {
                    using ( var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "EvaluateExpression",
                                                                                               "Expression", expression, "Input", t, "OutputType", typeof(TResult) ) ) )
                    {
                        try
                        {
                            var result = func( t );

                            activity.SetResult( result );

                            return result;
                        }
                        catch ( Exception exception )
                        {
                            activity.SetException( exception );
                            // Evaluation errors never reach the caller: an expression that throws
                            // for some t behaves as if it returned defaultValue.
                            return defaultValue;
                        }
                    }
                };
            }
        }
    }
}
