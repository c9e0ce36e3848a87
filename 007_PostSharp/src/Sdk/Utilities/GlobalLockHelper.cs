/*
 * Serializes work across threads and processes with a named system mutex, whose name is a fixed
 * prefix plus an identifier built from the caller's parts. AcquireExclusiveAccess polls with
 * growing intervals until it owns the mutex, the timeout elapses or the caller cancels. It then
 * returns a handle whose Dispose releases the mutex. Subclasses choose the identifier and how
 * mutex creation failures are reported.
 */
using System;
using System.Threading;
namespace PostSharp.Sdk.Utilities
{
    abstract class GlobalLockHelper
    {
        const string mutexNamePrefix = @"PostSharp.Global.";

        public IDisposable AcquireExclusiveAccess( CancellationToken cancellationToken, TimeSpan timeout, params object[] identifierParts )
        {
            int frequencyOfCancellationVerifications = 100;

            // An infinite wait is capped at five minutes, so a lock that is never released ends in
            // OperationCanceledException instead of hanging.
            if (timeout == TimeSpan.MaxValue || timeout == Timeout.InfiniteTimeSpan)
                timeout = TimeSpan.FromMinutes(5);

            using ( CancellationTokenSource cts = new CancellationTokenSource( timeout ) )
            using ( cancellationToken.Register( cts.Cancel ) )
            {
                var tokenString = mutexNamePrefix + GetFullIdentifier(identifierParts);

                Mutex lockMutex = null;

                    try
                    {
                        lockMutex = new Mutex( false, tokenString );
                    }
                    catch ( Exception ex )
                    {
                        // When the mutex cannot be created, the failure is reported and the caller
                        // gets null instead of a handle.
                        this.ReportMutexException( tokenString, ex );
                        return null;
                    }


                while ( true )
                {
                    // This check runs before each wait, so the total wait can exceed the timeout
                    // by up to one polling interval.
                    cts.Token.ThrowIfCancellationRequested();

                    // Wait until it is safe to enter.
                    try
                    {
                        if ( lockMutex.WaitOne( frequencyOfCancellationVerifications ) )
                        {
                            break;
                        }
                    }
                    catch ( AbandonedMutexException )
                    {
                        // An abandoned mutex is still acquired by this thread, so the lock counts
                        // as taken.
                        break;
                    }
                    // The interval doubles from 100 ms and is capped at 10 s: 100, 200, 400, 800,
                    // 1600, 3200, 6400, then 10000 for each later wait.
                    frequencyOfCancellationVerifications = (int) (Math.Min (frequencyOfCancellationVerifications * 2, 10 * 1000));
                }

                return new Handle( lockMutex ); 
            }
        }

        protected abstract void ReportMutexException( string mutexName, Exception ex );

        protected virtual string GetFullIdentifier( params object[] identifierParts )
        {
            return HashHelper.GetIdentifierString( identifierParts );
        }

        /// <summary>
        /// Holds the acquired mutex. Dispose calls ReleaseMutex, which must run on the thread that
        /// acquired it, and the finalizer path releases nothing.
        /// </summary>
        class Handle : IDisposable
        {
            readonly Mutex mutex;

            public Handle( Mutex mutex )
            {
                this.mutex = mutex;
            }

            ~Handle()
            {
                this.Dispose( false );
            }

            void Dispose( bool disposing )
            {
                if ( disposing )
                {
                    mutex.ReleaseMutex();
                }
            }

            public void Dispose()
            {
                this.Dispose( true );
                GC.SuppressFinalize( this );
            }
        }
    }
}
