/*
 * Creates or opens a named POSIX semaphore on macOS through native calls and wraps the returned
 * pointer in an ISystemSemaphore. Get first tries exclusive creation to learn whether the
 * semaphore is new. If that fails with EEXIST, it opens the existing semaphore, and it throws on
 * any other error. The wrapper closes the native handle on Dispose or finalization, and offers a
 * blocking wait and a polled timed wait.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Platform.NetStandard;
using System.Threading;

namespace PostSharp.Platform.NetCoreApp
{
	internal class NetCoreAppOnMacOsSemaphoreProvider : ISystemSemaphoreProvider
	{
		public unsafe ISystemSemaphore Get(int initialCount, int maximumCount, string name, out bool createdNew)
		{
			createdNew = false;

			// The caller's name is hashed, so any string becomes a name starting with "/", as
			// sem_open expects.
			var semaphoreName = "/pssem-" + PostSharp.Platform.Utilities.HashHelper.GetStringHash( name );

			// O_EXCL makes this call fail when the semaphore already exists, which is how
			// createdNew is decided.
			var semPtr = OsxInterop.sem_open( semaphoreName, OsxInterop.O_CREAT | OsxInterop.O_EXCL, UnixInterop.S_IRWXU | UnixInterop.S_IRWXG | UnixInterop.S_IRWXO, ( uint ) initialCount );
			
			if ( semPtr == OsxInterop.SEM_FAILED )
			{
				var errorCode = Marshal.GetLastWin32Error();
				
				if ( errorCode == UnixInterop.EEXIST )
				{
					// Without O_EXCL the existing semaphore is opened, and initialCount only takes
					// effect when a semaphore is actually created.
					semPtr = OsxInterop.sem_open( semaphoreName, OsxInterop.O_CREAT, UnixInterop.S_IRWXU | UnixInterop.S_IRWXG | UnixInterop.S_IRWXO, ( uint ) initialCount );

					if ( semPtr == OsxInterop.SEM_FAILED )
					{
						errorCode = Marshal.GetLastWin32Error();
					}
					else
					{
						errorCode = 0;
					}
				}
				
				if ( errorCode != 0 )
				{
					throw new Exception( string.Format( "Unable to open semaphore \"{0}\". Error code: {1}", name, errorCode ) );
				}
			}
			else
			{
				createdNew = true;
			}

			return new Semaphore( semPtr, name );
		}

		
		private sealed unsafe class Semaphore : ISystemSemaphore
		{
			private void* ptr;
			private string name;

			public Semaphore(void* ptr, string name)
			{
				if ( ptr == null )
				{
					throw new ArgumentNullException( "ptr" );
				}

				this.ptr = ptr;
				this.name = name;
			}

			/// <summary>
			/// The finalizer reaches the native close too; a successful Dispose suppresses
			/// finalization so the handle is not closed twice.
			/// </summary>
			~Semaphore()
			{
				this.Dispose();
			}
			
			public void Dispose()
			{
				if ( OsxInterop.sem_close( this.ptr ) != 0 )
				{
					throw new Exception( string.Format( "Could not close the semaphore. Error code: {0}", Marshal.GetLastWin32Error() ) );
				}

				GC.SuppressFinalize( this );
			}

			public int Release()
			{
				int val;

				if ( OsxInterop.sem_getvalue( this.ptr, &val ) != 0 )
				{
					throw new Exception( string.Format( "Could not obtain semaphore value. Error code: {0}", Marshal.GetLastWin32Error() ) );
				}

				if ( OsxInterop.sem_post( this.ptr ) != 0 )
				{
					throw new Exception( string.Format( "Could not release the semaphore. Error code: {0}", Marshal.GetLastWin32Error() ) );
				}

				return 0;
			}

			public bool WaitOne()
			{
				// A signal can interrupt sem_wait with EINTR, so the call is retried; any other
				// error throws.
				while ( OsxInterop.sem_wait( this.ptr ) != 0 )
				{
					if ( Marshal.GetLastWin32Error() != UnixInterop.EINTR )
					{
						throw new Exception( string.Format( "Could not wait on the semaphore. Error code: {0}", Marshal.GetLastWin32Error() ) );
					}
				}

				return true;
			}

			/// <summary>
			/// The deadline is computed once, then sem_trywait is polled every 10 ms. With a 25 ms
			/// timeout, attempts happen near 0, 10, 20 and 30 ms before false is returned, so the
			/// wait can overrun by about one sleep.
			/// </summary>
			public bool WaitOne( int millisecondsTimeout )
			{
				DateTime now = DateTime.Now;
				DateTime end = now.AddMilliseconds( millisecondsTimeout );
				
				while ( OsxInterop.sem_trywait( this.ptr ) != 0 )
				{
					var errorCode = Marshal.GetLastWin32Error();

					if ( errorCode != OsxInterop.EAGAIN && errorCode != UnixInterop.EINTR )
					{
						throw new Exception( string.Format( "Could not wait on the semaphore. Error code: {0}", Marshal.GetLastWin32Error() ) );
					}

					if ( DateTime.Now > end )
					{
						return false;
					}
					else
					{
						Thread.Sleep( 10 );
					}
				}

				return true;
			}
		}
	}
}
