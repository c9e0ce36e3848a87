/*
 * Implements cross-process locks on Unix with advisory flock locks on a file in the temporary
 * directory. Get opens or creates the lock file for an identifier and hands its descriptor to
 * FileLock, whose Lock polls a non-blocking exclusive flock with growing sleeps until it succeeds,
 * times out or is cancelled, and whose Unlock releases the flock while keeping the descriptor open
 * for reuse.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using PostSharp.Platform;
using PostSharp.Platform.NetStandard;

namespace PostSharp.Platform.NetCoreApp
{
	internal class NetCoreAppOnUnixLockProvider : ISystemLockProvider
	{
		public ISystemLock Get(string identifier)
		{
			// Processes using the same identifier share a path, e.g. identifier "x" maps to
			// ps-x.lock in the temp directory, and so contend for the same lock.
			var lockFilePath = Path.Combine( Path.GetTempPath(), "ps-" + identifier + ".lock" );
			// No access-mode flag is given, so O_RDONLY (0) applies; flock does not need write
			// access.
			var fileHandle = UnixInterop.open( lockFilePath, UnixInterop.O_CREAT | UnixInterop.O_TRUNC, UnixInterop.S_IRWXU | UnixInterop.S_IRWXG | UnixInterop.S_IRWXO );

			if ( fileHandle == -1 )
			{
				var errorCode = Marshal.GetLastWin32Error();
				throw new Exception( string.Format( "Unable to open a lock file. Error code: {0}", errorCode ) );
			}

			return new FileLock( lockFilePath, fileHandle );
		}


		private class FileLock : ISystemLock
		{
			private readonly string lockFilePath;
			private readonly int lockFileHandle;
			
			public FileLock(string lockFilePath, int fh)
			{
				if ( fh < 0 )
				{
					throw new ArgumentException( string.Format( "Invalid file handle value {0}", fh ), "fh" );
				}

				this.lockFilePath = lockFilePath;
				this.lockFileHandle = fh;
			}

			~FileLock()
			{
				this.Dispose();
			}
			
			public void Dispose()
			{
				if ( UnixInterop.close( this.lockFileHandle ) != 0 )
				{
					throw new Exception( string.Format( "Unable to close the lock file. Error code: {0}", Marshal.GetLastWin32Error() ) );
				}

				GC.SuppressFinalize( this );
			}

			public bool Lock(TimeSpan timeout, CancellationToken cancellationToken)
			{
				const int minOneTryTimeout = 50;
				var currentOneTryTimeout = minOneTryTimeout;

				const int maxOneTryTimeout = 10000;
				
				// An infinite wait is capped at five minutes.
				if (timeout == TimeSpan.MaxValue || timeout == Timeout.InfiniteTimeSpan)
				{
					timeout = TimeSpan.FromMinutes(5);
				}

				using (var timeoutTokenSource = new CancellationTokenSource(timeout))
				using(cancellationToken.Register(timeoutTokenSource.Cancel))
				{
					var startTime = DateTime.Now;
					var endTime = startTime.Add( timeout );

					while (!timeoutTokenSource.Token.IsCancellationRequested)
					{
						var status = UnixInterop.flock( this.lockFileHandle, UnixInterop.LOCK_EX | UnixInterop.LOCK_NB );
						if ( status == 0 )
						{
							// All good. We have acquired a lock of the file.
							return true;
						}

						var lastError = Marshal.GetLastWin32Error();
						if ( (lastError == UnixInterop.EINTR /* Call was interrupted by a signal and will be restarted. */) ||
						     (lastError == UnixInterop.EAGAIN /* The file is locked and the LOCK_NB flag was selected */) )
						{
							// Transient error. Sleeping then trying again.
							Thread.Sleep( currentOneTryTimeout );
							// Back-off doubles from 50 ms to a 10 s cap: 50, 100, 200, up to 6400,
							// then 10000 each time; a sleep is not cut short by cancellation.
							currentOneTryTimeout = Math.Min( currentOneTryTimeout * 2, maxOneTryTimeout );
						}
						else
						{
							// We are out of luck. There is nothing we can do to recover.
							throw new Exception( string.Format( "Unable to acquire a lock on a lock file. Error code: {0}", lastError ));
						}
					}

					// Throws OperationCanceledException if the caller cancelled; otherwise the
					// loop ended by timeout and false is returned.
					cancellationToken.ThrowIfCancellationRequested();
					return false;
				}
			}

			public void Unlock()
			{
				if ( UnixInterop.flock( this.lockFileHandle, UnixInterop.LOCK_UN ) != 0 )
				{
					var errorCode = Marshal.GetLastWin32Error();
					throw new Exception( string.Format( "Unable to release a lock on a lock file. Error code: {0}", errorCode ) );
				}
			}
		}
	}
}
