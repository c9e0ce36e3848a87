/*
 * Directory lock helper whose only added behaviour is to log a warning with the mutex name and
 * exception message when a lock mutex cannot be acquired.
 */
using System;

namespace PostSharp.Compiler.Client
{
// ReSharper disable once InconsistentNaming
    internal sealed class MyGlobalLockHelper : GlobalDirectoryLockHelper
    {
        private readonly ILogger log;

        public MyGlobalLockHelper(ILogger log, string directory) : base(directory)
        {
            this.log = log;
        }

        protected override void ReportMutexException(string mutexName, Exception ex)
        {
            this.log.LogWarning("Cannot acquire lock {0}: {1}.", mutexName, ex.Message);
        }
    }
}
