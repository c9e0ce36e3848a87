/*
 * Directory-scoped lock helper that logs a failure to create the mutex as a warning.
 * AcquireExclusiveAccess then returns null.
 */
using System;

namespace PostSharp.Compiler.Client
{
    internal sealed class MyGlobalLockHelper : GlobalDirectoryLockHelper
    {
        private readonly ILogger log;

        public MyGlobalLockHelper( ILogger log, string directory ) : base( directory )
        {
            this.log = log;
        }

        protected override void ReportMutexException( string mutexName, Exception ex )
        {
            this.log.LogWarning( "Cannot acquire lock {0}: {1}.", mutexName, ex.Message );
        }
    }
}
