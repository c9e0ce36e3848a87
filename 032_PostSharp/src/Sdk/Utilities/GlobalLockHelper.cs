/*
 * Acquires a named, system-wide mutex for exclusive access to a resource identified by
 * caller-supplied parts, polling with a growing wait until the mutex is owned or the wait is
 * cancelled. Subclasses decide how the parts become the name suffix and how failures to create the
 * mutex are reported. The returned handle must be disposed on the thread that acquired it, because
 * only Dispose releases the mutex.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Threading;

namespace PostSharp.Sdk.Utilities
{
    internal abstract class GlobalLockHelper
    {
        private const string mutexNamePrefix = "PostSharp.Global.";

        /// <summary>
        /// Called when the mutex cannot be created; AcquireExclusiveAccess then returns null
        /// instead of a handle.
        /// </summary>
        protected abstract void ReportMutexException( string mutexName, Exception ex );

        protected virtual string GetFullIdentifier(params object[] identifierParts)
        {
            return HashHelper.GetIdentifierString( identifierParts );
        }

        public IDisposable AcquireExclusiveAccess(
            CancellationToken cancellationToken,
            TimeSpan timeout,
            params object[] identifierParts )
        {
            var sleepTime = 100;            

            // An unbounded timeout is capped at five minutes, so a waiter cannot block forever.
            if( timeout == TimeSpan.MaxValue || timeout == Timeout.InfiniteTimeSpan )
            {
                timeout = TimeSpan.FromMinutes( 5 );
            }

            // The caller's token is linked into a source that also cancels after the timeout, so
            // one token covers both.
            using( var linkedCancellationSource = new CancellationTokenSource( timeout ) )
            using( var registration = cancellationToken.Register( linkedCancellationSource.Cancel ) )
            {

                var mutexName = GlobalLockHelper.mutexNamePrefix + this.GetFullIdentifier( identifierParts );
                Mutex mutex;

                try
                {
                    mutex = new Mutex( false, mutexName );
                }
                catch( Exception e )
                {
                    this.ReportMutexException( mutexName, e );
                    return null;
                }

                while( true )
                {
                    // Cancellation and timeout surface as OperationCanceledException, checked only
                    // between waits.
                    linkedCancellationSource.Token.ThrowIfCancellationRequested();

                    bool acquired;
                    try
                    {
                        acquired = mutex.WaitOne( sleepTime );
                    }
                    catch( AbandonedMutexException )
                    {
                        // The previous owner ended without releasing it; the mutex is now owned.
                        acquired = true;
                    }

                    if( !acquired )
                    {
                        // The wait doubles after each failed attempt, capped at 10 s: 100, 200,
                        // 400, 800, 1600, 3200, 6400, then 10000 ms.
                        sleepTime = Math.Min( sleepTime*2, 10000 );
                        continue;
                    }

                    return new Handle( mutex );
                }
            }
        }

        /// <summary>
        /// Releases the mutex once on Dispose; the finalizer does not release it, because it runs on a thread that does not own the mutex.
        /// </summary>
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

            private void Dispose( bool disposing )
            {
                if( disposing )
                {
                    this.mutex.ReleaseMutex();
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
