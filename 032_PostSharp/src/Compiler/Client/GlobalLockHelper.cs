/*
 * Gives exclusive access across processes through a named system mutex. AcquireExclusiveAccess
 * builds the mutex name from the identifier parts through the overridable GetFullIdentifier. It
 * then polls the mutex with growing waits until it is owned, or the timeout or the caller's token
 * cancels. It returns a handle whose Dispose releases the mutex.
 */
using System;
using System.Linq;
using System.Threading;

namespace PostSharp.Compiler.Client
{
    internal abstract class GlobalLockHelper
    {
        private const string mutexNamePrefix = @"PostSharp.Global.";

        protected abstract void ReportMutexException(string mutexName, Exception ex);

        protected virtual string GetFullIdentifier( params object[] identifierParts )
        {
            return HashHelper.GetIdentifierString( identifierParts );
        }

        public IDisposable AcquireExclusiveAccess( CancellationToken cancellationToken, TimeSpan timeout, params object[] identifierParts)
        {
            int sleepTime = 100;
            // An unbounded timeout is capped at five minutes, so a wait cannot run forever.
            if ( timeout == TimeSpan.MaxValue || timeout == Timeout.InfiniteTimeSpan )
                timeout = TimeSpan.FromMinutes( 5 );

            using ( CancellationTokenSource timeoutCts = new CancellationTokenSource( timeout ) )
            {
                // Linking the caller's token to the timeout source lets either one end the wait
                // through a single token.
                using ( cancellationToken.Register( timeoutCts.Cancel ) )
                {
                    string fullIdentifier = mutexNamePrefix + this.GetFullIdentifier( identifierParts );
                    Mutex mutex;

                    try
                    {
                        mutex = new Mutex( false, fullIdentifier );
                    }
                    catch ( Exception ex )
                    {
                        this.ReportMutexException( fullIdentifier, ex );
                        // Callers get null instead of an exception when the mutex cannot be
                        // created or opened.
                        return null;
                    }

                    while ( true )
                    {
                        // Timeout and caller cancellation both surface here as
                        // OperationCanceledException.
                        timeoutCts.Token.ThrowIfCancellationRequested();
                        bool acquired;
                        try
                        {
                            acquired = mutex.WaitOne( sleepTime );
                        }
                        catch ( AbandonedMutexException )
                        {
                            // The previous owner ended without releasing it; the mutex is now owned.
                            acquired = true;
                        }

                        if ( acquired )
                        {
                            break;
                        }

                        // Waits double from 100 ms (100, 200, 400, ...) up to 10000 ms, so
                        // cancellation is noticed within one wait.
                        sleepTime = Math.Min( sleepTime * 2, 10000 );
                    }

                    return new Handle( mutex );
                }
            }
        }

        private class Handle : IDisposable
        {
            private readonly Mutex mutex;

            public Handle( Mutex mutex )
            {
                this.mutex = mutex;
            }

            ~Handle()
            {
                this.Dispose( false );
            }

            /// <summary>
            /// Only Dispose(true) releases the mutex, because ReleaseMutex works only on the owning
            /// thread and the finalizer runs on another thread.
            /// </summary>
            private void Dispose( bool disposing )
            {
                if ( disposing )
                    this.mutex.ReleaseMutex();
            }

            public void Dispose()
            {
                this.Dispose( true );
                GC.SuppressFinalize( this );
            }
        }
    }
}
