/*
 * Wraps an intercepted method call so that code-model failures are retried: each matching
 * exception is logged and the call repeated, and once retries run out the ReturnValue property is
 * returned instead of an exception. Other exceptions pass through unchanged.
 */
using System;
using PostSharp.Aspects;
using PostSharp.HQ;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio
{
    [Serializable]
    [LinesOfCodeAvoided(1)]
    public class RetryOnExceptionAttribute : MethodInterceptionAspect
    {
        private const int maxRetries = 3;

        /// <summary>
        /// Substituted as the method's result when the retries are exhausted.
        /// </summary>
        public object ReturnValue { get; set; }

        public override void OnInvoke( MethodInterceptionArgs args )
        {
            int tryCount = 0;

            while ( true )
            {
                try
                {
                    base.OnInvoke(args);
                    return;
                }
                catch (Exception ex)
                {
                    if (ex.StackTrace.Contains("EnvDTE.CodeElements.GetEnumerator") || ex is TransientCodeModelException)
                    {
                        tryCount++;
                        TraceUtility.TraceWarning( "Exception during attempt {0} of calling method {1}.{2}: {3}", tryCount, args.Method.DeclaringType, args.Method.Name, ex );
                        // The check comes after the increment, so the method runs at most four
                        // times before giving up.
                        if (tryCount > maxRetries)
                        {
                            args.ReturnValue = ReturnValue;
                            return;
                        }
                    }
                    else
                    {
                        // A bare throw keeps the original stack trace.
                        throw;
                    }
                }
            }
        }
    }
}
