using System;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Acquires exclusive lock over a given <see cref="FileSystemHelper.GetProgramDataDirectory()">ProgramData</see>
    /// directory, using the argument supplied in the constructor.
    /// </summary>
    internal sealed class MyGlobalLockHelper : GlobalDirectoryLockHelper
    {
        private readonly ILogger log;

        public MyGlobalLockHelper( ILogger log, string directory ) : base( directory )
        {
            this.log = log;
        }

        protected override void ReportMutexException( string mutexName, Exception ex )
        {
            log.LogWarning( "Cannot acquire lock {0}: {1}.", mutexName, ex.Message );
        }
    }
}
