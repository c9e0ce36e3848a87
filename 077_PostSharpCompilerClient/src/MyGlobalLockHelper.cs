/*
 * Specializes the directory-based global lock helper so that a failure to take a named lock is
 * logged as a warning, with the lock name and the exception message.
 */
namespace PostSharp.Compiler.Client
{
    internal sealed class MyGlobalLockHelper : GlobalDirectoryLockHelper
    {
        private readonly ILogger log;

        public MyGlobalLockHelper( ILogger log, string directory ) : base( directory )
        {
            this.log = log;
        }

        protected override void ReportMutexException( string mutexName, System.Exception ex )
        {
            this.log.LogWarning( "Cannot acquire lock {0}: {1}.", mutexName, ex.Message );
        }
    }
}
