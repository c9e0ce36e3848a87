using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    // Synchronization for connections for N clients.
    //
    // ClientConnectMutex:
    // - owned by clients to ensure sequential connections
    //
    // ServerRunningMutex:
    // - running servers check this to determine whether to shut down when idle
    // - each server has its own copy of the synchronization objects
    // - owned by clients to ensure only one server starts
    //
    // PipeAvailableEvent:
    // - each server listens to this event when not connected
    // - one server will set this event from the client thread to connect a client
    //
    // ClientWaitingEvent:
    // - each server checks this event while connected to ensure it isn't keeping a second client waiting
    // - 2 client processes may set the event at the same time, so numServers * numClientProcess of the event are passed around.
    //
    // ServerStartedEvent
    // - client processes will wait on this event to start a server and be notified when the server is listening
    internal sealed class PipeSync : IDisposable
    {
        public const int MaximumSimultaneouslyConnectingClients = 4;

        #region Properties

        public Mutex ServerRunningMutex { get; private set; }

        public Mutex ServerStartingMutex { get; private set; }

        public Mutex ClientConnectMutex { get; private set; }

        public EventWaitHandle ServerStartedEvent { get; private set; }

        public EventWaitHandle ClientWaitingEvent { get; private set; }

        public EventWaitHandle PipeAvailableEvent { get; private set; }

        public bool ServerRunningMutexWaitOne( int timeout )
        {
            return this.ServerRunningMutex.WaitOne( timeout );
        }

        #endregion

        /// <summary>
        /// All six objects are named from the endpoint's unique name. Every client and server for
        /// the same user, admin flag, platform, build and version therefore share them across
        /// processes.
        /// </summary>
        public PipeSync( PipeEndpointName pipeEndpointName )
        {
            string uniqueName = pipeEndpointName.UniqueName;
            var eventSecurity = new EventWaitHandleSecurity();
            // Full control for the current user only. The rule applies only when this process is
            // the first to create the object.
            eventSecurity.AddAccessRule( new EventWaitHandleAccessRule( WindowsIdentity.GetCurrent().User,
                EventWaitHandleRights.FullControl, System.Security.AccessControl.AccessControlType.Allow ) );
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule( new MutexAccessRule( WindowsIdentity.GetCurrent().User,
                MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow ) );

            bool createdNew;
            // Created without initial ownership. createdNew is ignored because clients and servers
            // open these objects in either order.
            this.ServerRunningMutex = new Mutex( false, uniqueName + "-ServerRunningMutex", out createdNew, mutexSecurity );
            this.ServerStartingMutex = new Mutex( false, uniqueName + "-ServerStartingMutex", out createdNew, mutexSecurity );
            this.ClientConnectMutex = new Mutex( false, uniqueName + "-ClientConnectMutex", out createdNew, mutexSecurity );

            // ServerStartedEvent is manual-reset and stays set until a starting client resets it.
            // The two auto-reset events release one waiter per Set.
            this.ServerStartedEvent = new EventWaitHandle( false, EventResetMode.ManualReset, uniqueName + "-ServerStartedEvent", out createdNew, eventSecurity );
            this.ClientWaitingEvent = new EventWaitHandle( false, EventResetMode.AutoReset, uniqueName + "-ClientWaitingEvent", out createdNew, eventSecurity );
            this.PipeAvailableEvent = new EventWaitHandle( false, EventResetMode.AutoReset, uniqueName + "-PipeAvailableEvent", out createdNew, eventSecurity );
        }

        ~PipeSync()
        { 
            this.Dispose( false );
        }

        public void Dispose()
        {
            this.Dispose( true );
        }

        public void Dispose(bool disposing)
        {
            this.ServerRunningMutex.Dispose();
            this.ServerStartingMutex.Dispose();
            this.ClientConnectMutex.Dispose(); 

            this.ServerStartedEvent.Dispose();
            this.ClientWaitingEvent.Dispose();
            this.PipeAvailableEvent.Dispose();
        }

        /// <summary>
        /// Close and Dispose release the same handles, and Execute calls Close before the using
        /// block calls Dispose.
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
