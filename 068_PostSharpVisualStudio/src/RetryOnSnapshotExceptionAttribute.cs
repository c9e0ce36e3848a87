/*
 * Wraps a method call so that failures from a Visual Studio code model that is out of date or
 * transient are retried, while any other exception propagates unchanged. After the fourth failed
 * attempt the call gives up and returns the value held in ReturnValue instead of throwing.
 */
using System;
using PostSharp.VisualStudio.Utils;
using PostSharp.Aspects;
using PostSharp.HQ;

namespace PostSharp.VisualStudio
{
    [LinesOfCodeAvoided(1)]
    [Serializable]
    public class RetryOnSnapshotExceptionAttribute : MethodInterceptionAspect
    {
        private const int maxRetries = 3;

        /// <summary>
        /// Returned to the caller in place of a result once the retries are used up.
        /// </summary>
        public object ReturnValue { get; set; }

        public override void OnInvoke( MethodInterceptionArgs args )
        {
            var i = 0;

            while ( true )
            {
                try
                {
                    base.OnInvoke( args );
                    return;
                }
                catch ( Exception ex )
                {
                    if ( !( IsSnapshotOutOfDateException( ex ) || ex is TransientCodeModelException ) )
                    {
                        throw;
                    }

                    i++;

                    TraceUtility.TraceWarning( "Exception during attempt {0} of calling method {1}.{2}: {3}", i, args.Method.DeclaringType, args.Method.Name, ex );

                    // i counts failed attempts, so with maxRetries at 3 the method runs at most
                    // four times before falling back to ReturnValue.
                    if ( i > maxRetries )
                    {
                        args.ReturnValue = this.ReturnValue;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }
            }

        }

        private static bool IsSnapshotOutOfDateException( Exception ex )
        {
// ReSharper disable once PossibleNullReferenceException
            return ex.StackTrace.Contains( "Microsoft.VisualStudio.CSharp.Services.Language.Interop.IProject.CreateFileCodeModelThroughProjectRoot" );
        }
    }
}
