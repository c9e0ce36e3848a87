using System;
using System.Threading;
using PostSharp.Sdk.Utilities;


namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Manages global mutexes to avoid race conditions between separate processes.
    /// </summary>
    internal abstract class GlobalLockHelper
    {
        /// <summary>
        /// Mutex name prefix.
        /// </summary>
        private const string mutexNamePrefix = "PostSharp.Global.";

        /// <summary>
        /// Reports an exception thrown while creating a mutex.
        /// </summary>
        /// <param name="mutexName">Mutex name.</param>
        /// <param name="ex">The exception that has been thrown.</param>
        protected abstract void ReportMutexException(string mutexName, Exception ex);

        /// <summary>
        /// Gets a <see cref="Mutex"/> representing the synchronization object identified by a specified name.
        /// </summary>
        /// <param name="identifierParts">
        /// Collection of strings used to identify the synchronization entity.
        /// </param>
        /// <returns>
        /// A <see cref="Mutex"/> for the supplied identifier; or <c>null</c> if it could not be created.
        /// </returns>
        public Mutex GetGlobalMutex(params object[] identifierParts)
        {
            // MD5 gives a fixed name of the prefix plus 32 hex characters. Equal identifier parts
            // give the same name, so separate processes share one mutex.
            string mutexName = mutexNamePrefix +
                                HashHelper.GetStringHash(HashHelper.GetIdentifierString(identifierParts));

            try
            {
                // The mutex is not owned on return. The caller must acquire, release and dispose
                // it.
                return new Mutex(false, mutexName);
            }
            catch (Exception ex)
            {
                // Failure is reported rather than thrown. Callers receive null and must cope
                // without the lock.
                this.ReportMutexException(mutexName, ex);
                return null;
            }
        }
    }
}
