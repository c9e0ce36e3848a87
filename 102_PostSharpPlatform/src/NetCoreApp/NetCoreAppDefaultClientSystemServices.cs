/*
 * Picks and registers, once per process, the lock, semaphore and cancellation services that suit
 * the operating system it runs on. Windows gets named mutex locks, access-controlled named
 * semaphores and semaphore-based cancellation; macOS and every other system get the named mutex
 * lock with no-op semaphore and cancellation services.
 */
using System.Threading;
using PostSharp.Platform;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetCoreApp
{
	public static class NetCoreAppDefaultClientSystemServices
	{
		/// <summary>
		/// 0 until some caller claims initialization, then 1; volatile so the fast-path read sees
		/// another thread's write.
		/// </summary>
		private static volatile int initialized = 0;
		
		public static void Initialize()
		{
			if ( initialized != 0 )
			{
				return;
			}

			// Only the caller that swaps 0 to 1 goes on to register services; a thread that lost
			// the race after the first check returns here.
			if ( Interlocked.CompareExchange( ref initialized, 1, 0 ) != 0 )
			{
				return;
			}

			if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
			{
				SystemServiceLocator.SetService<ISystemLockProvider>(new NetStandard.NetStandardMutexLockProvider(), true);
				SystemServiceLocator.SetService<ISystemSemaphoreProvider>(new NetCoreAppOnWindowsSemaphoreProvider(), true);
				SystemServiceLocator.SetService<ISystemCancellationProvider>( new NetStandard.NetStandardOnWindowsCancellationProvider(), true );
			}
			else if ( RuntimeInformation.IsOSPlatform( OSPlatform.OSX ) )
			{
				SystemServiceLocator.SetService<ISystemLockProvider>(new NetStandard.NetStandardMutexLockProvider(), true);
				SystemServiceLocator.SetService<ISystemSemaphoreProvider>(new NetStandard.NetStandardDisabledSemaphoreProvider(), true);
				SystemServiceLocator.SetService<ISystemCancellationProvider>( new NetStandard.NetStandardDisabledCancellationProvider(), true );
			}
			else
			{
				SystemServiceLocator.SetService<ISystemLockProvider>(new NetStandard.NetStandardMutexLockProvider(), true);
				SystemServiceLocator.SetService<ISystemSemaphoreProvider>(new NetStandard.NetStandardDisabledSemaphoreProvider(), true);
				SystemServiceLocator.SetService<ISystemCancellationProvider>( new NetStandard.NetStandardDisabledCancellationProvider(), true );
			}
		}
	}
}
