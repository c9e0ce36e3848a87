/*
 * Adapts the global mutex helper to MSBuild by turning a failure to create the named mutex into a
 * build warning; GetGlobalMutex then returns null and the task goes on without the cross-process
 * lock.
 */
using System;
using Microsoft.Build.Utilities;
using PostSharp.Sdk.Utilities;

namespace PostSharp.MSBuild
{
    internal class MyGlobalLockHelper : GlobalLockHelper
    {
        private readonly TaskLoggingHelper log;

        public MyGlobalLockHelper(TaskLoggingHelper log)
        {
            this.log = log;
        }

        protected override void ReportMutexException( string mutexName, Exception ex )
        {
            log.LogWarning(
                "Exception \"{0}\" encountered. Proceeding without critical section (this can possibly damage the output directory).",
                ex.Message );
        }
    }
}
