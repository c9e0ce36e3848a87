/*
 * Opens or creates six named Windows synchronization objects for one pipe endpoint: three mutexes
 * and three events. Each name appends a fixed suffix to the endpoint's unique name, so every
 * process constructing this class for the same endpoint shares the same objects. Each object gets
 * an access rule granting full control to the current Windows user. The class only holds these
 * handles; its callers decide which process waits on or signals each one. Dispose and Close
 * release all six, and the finalizer releases them through Dispose(false).
 */
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// Represents synchronization between a pipe server and pipe clients.
    /// </summary>
    sealed class PipeSync : IDisposable
    {
        public const int MaximumSimultaneouslyConnectingClients = 4;

        public Mutex ServerRunningMutex { get; private set; }
        public Mutex ServerStartingMutex { get; private set; }
        public Mutex ClientConnectMutex { get; private set; }

        public EventWaitHandle ServerStartedEvent { get; private set; }
        public EventWaitHandle ClientWaitingEvent { get; private set; }
        public EventWaitHandle PipeAvailableEvent { get; private set; }

        /// <summary>
        /// Waits up to timeout milliseconds for the server-running mutex and returns true when the
        /// calling thread now owns it. An abandoned mutex surfaces as AbandonedMutexException.
        /// </summary>
        public bool ServerRunningMutexWaitOne( int timeout )
        {
            return this.ServerRunningMutex.WaitOne( timeout );
        }

        public PipeSync( PipeEndpointName pipeEndpointName )
        {
            // Checked first because the access-control types used below are Windows-only.
            if ( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                throw new PlatformNotSupportedException();
            }

            string endpointName = pipeEndpointName.UniqueName;

            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.AddAccessRule( new EventWaitHandleAccessRule( WindowsIdentity.GetCurrent().User, 
                                                                        EventWaitHandleRights.FullControl, AccessControlType.Allow ) );

            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule( new MutexAccessRule( WindowsIdentity.GetCurrent().User, MutexRights.FullControl, AccessControlType.Allow ) );

            bool created;

            // Created with initiallyOwned false, so construction never acquires a mutex; ownership
            // comes only from later waits.
            this.ServerRunningMutex = new Mutex( false, endpointName + "-ServerRunningMutex", out created );
            this.ServerRunningMutex.SetAccessControl( mutexSecurity );

            this.ServerStartingMutex = new Mutex( false, endpointName + "-ServerStartingMutex", out created );
            this.ServerStartingMutex.SetAccessControl( mutexSecurity );

            this.ClientConnectMutex = new Mutex( false, endpointName + "-ClientConnectMutex", out created );
            this.ClientConnectMutex.SetAccessControl( mutexSecurity );

            // Manual reset: once set, it stays signalled for every waiter until reset. The two
            // events below are auto-reset and release one waiter per Set.
            this.ServerStartedEvent = new EventWaitHandle( false, EventResetMode.ManualReset, endpointName + "-ServerStartedEvent", out created );
            this.ServerStartedEvent.SetAccessControl( eventSecurity );

            this.ClientWaitingEvent = new EventWaitHandle( false, EventResetMode.AutoReset, endpointName + "-ClientWaitingEvent", out created );
            this.ClientWaitingEvent.SetAccessControl( eventSecurity );

            this.PipeAvailableEvent = new EventWaitHandle( false, EventResetMode.AutoReset, endpointName + "-PipeAvailableEvent", out created );
            this.PipeAvailableEvent.SetAccessControl( eventSecurity );
        }

        ~PipeSync()
        {
            this.Dispose( false );
        }

        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// Disposes all six handles whether called from Dispose or from the finalizer; only the
        /// explicit path suppresses finalization.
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

        /// <summary>
        /// Closes the same six handles but does not suppress finalization.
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
