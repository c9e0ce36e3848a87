/*
 * Opens or creates six named kernel objects, three mutexes and three events, whose names are the
 * endpoint's UniqueName plus a fixed suffix, so every process that builds a PipeSync for the same
 * endpoint shares the same objects. Each object's access list is set to give the current Windows
 * user full control. The class only creates, exposes and releases them; the waits and signals that
 * coordinate server start-up and client connection are done by callers through the properties.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
#pragma warning disable CA1416

    /// <summary>
    /// Synchronizes access to a named pipe.
    /// </summary>
    internal sealed class PipeSync : IDisposable
    {
        public Mutex ServerRunningMutex { get; private set; }

        public Mutex ServerStartingMutex { get; private set; }

        public Mutex ClientConnectMutex { get; private set; }

        public EventWaitHandle ServerStartedEvent { get; private set; }

        public EventWaitHandle ClientWaitingEvent { get; private set; }

        public EventWaitHandle PipeAvailableEvent { get; private set; }

        /// <summary>
        /// Waits up to timeout ms and returns true once this thread owns the mutex; like any Mutex
        /// wait it can throw AbandonedMutexException if a previous owner ended without releasing
        /// it.
        /// </summary>
        public bool ServerRunningMutexWaitOne( int timeout )
        {
            return this.ServerRunningMutex.WaitOne( timeout );
        }

        public PipeSync(PipeEndpointName pipeEndpointName)
        {
            var pipeName = pipeEndpointName.UniqueName;
            var eventAccessRule = new EventWaitHandleSecurity();
            eventAccessRule.AddAccessRule( new EventWaitHandleAccessRule( WindowsIdentity.GetCurrent().User, EventWaitHandleRights.FullControl, AccessControlType.Allow ) );

            var mutexAccessRule = new MutexSecurity();
            mutexAccessRule.AddAccessRule( new MutexAccessRule( WindowsIdentity.GetCurrent().User, MutexRights.FullControl, AccessControlType.Allow ) );

            bool createdNew;
            // initiallyOwned false means construction never takes the mutex; if one with this name
            // exists it is opened, and createdNew is not used.
            this.ServerRunningMutex = new Mutex( false, pipeName + "-ServerRunningMutex", out createdNew );
            this.ServerRunningMutex.SetAccessControl( mutexAccessRule );

            this.ServerStartingMutex = new Mutex( false, pipeName + "-ServerStartingMutex", out createdNew );
            this.ServerStartingMutex.SetAccessControl( mutexAccessRule );

            this.ClientConnectMutex = new Mutex( false, pipeName + "-ClientConnectMutex", out createdNew );
            this.ClientConnectMutex.SetAccessControl( mutexAccessRule );

            // Manual-reset, so once set it stays signaled for every waiter until reset.
            this.ServerStartedEvent = new EventWaitHandle( false, EventResetMode.ManualReset, pipeName + "-ServerStartedEvent", out createdNew );
            this.ServerStartedEvent.SetAccessControl( eventAccessRule );

            // Auto-reset events release a single waiter per Set.
            this.ClientWaitingEvent = new EventWaitHandle( false, EventResetMode.AutoReset, pipeName + "-ClientWaitingEvent", out createdNew );
            this.ClientWaitingEvent.SetAccessControl( eventAccessRule );

            this.PipeAvailableEvent = new EventWaitHandle( false, EventResetMode.AutoReset, pipeName + "-PipeAvailableEvent", out createdNew );
            this.PipeAvailableEvent.SetAccessControl( eventAccessRule );
        }

        /// <summary>
        /// Maximum number of simultaneously connecting clients (sharing one pipe).
        /// </summary>
        public const int MaximumSimultaneouslyConnectingClients = 4;

        #region IDisposable Members

        ~PipeSync()
        {
            this.Dispose( false );
        }

        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// Disposes all six objects on both the explicit and the finalizer path; finalization is
        /// suppressed only when called through Dispose().
        /// </summary>
        public void Dispose( bool disposing )
        {
            this.ServerRunningMutex.Dispose();
            this.ServerStartingMutex.Dispose();
            this.ClientConnectMutex.Dispose();
            this.ServerStartedEvent.Dispose();
            this.ClientWaitingEvent.Dispose();
            this.PipeAvailableEvent.Dispose();

            if ( disposing )
            {
                GC.SuppressFinalize( this );
            }
        }

        #endregion

        /// <summary>
        /// Releases the same six handles as Dispose but leaves the finalizer registered.
        /// </summary>
        public void Close()
        {
            this.ServerRunningMutex.Close();
            this.ServerStartingMutex.Close();
            this.ClientConnectMutex.Close();
            this.ServerStartedEvent.Close();
            this.ClientWaitingEvent.Close();
            this.PipeAvailableEvent.Close();
        }
    }
}
