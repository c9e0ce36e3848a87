/*
 * Maps each identifier to a named system mutex with a "Global\ps-" prefix and wraps it as an
 * ISystemLock. Lock waits in growing slices until the mutex is acquired, the overall timeout
 * elapses or the caller cancels.
 */
using System;
using System.Threading;
using PostSharp.Platform;

namespace PostSharp.Platform.NetStandard
{
	internal class NetStandardMutexLockProvider : ISystemLockProvider
	{
		public ISystemLock Get(string identifier)
		{
			var mutexName = "Global\\ps-" + identifier;
			var mutex = new Mutex(false, mutexName);

			return new MutexLock(mutexName, mutex);
		}

		private class MutexLock : ISystemLock, IDisposable
		{
			private readonly string mutexName;
			private readonly Mutex mutex;

			public MutexLock(string mutexName, Mutex mutex)
			{
				this.mutexName = mutexName;
				this.mutex = mutex;
			}

			public void Dispose()
			{
				mutex.Dispose();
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

				// Registering the caller's token to cancel the timeout source lets one loop
				// condition cover both the timeout and cancellation. ThrowIfCancellationRequested
				// afterwards tells the two apart.
				using (var timeoutTokenSource = new CancellationTokenSource(timeout))
				using(cancellationToken.Register(timeoutTokenSource.Cancel))
				{
					while (!timeoutTokenSource.Token.IsCancellationRequested)
					{	
						try
						{
							if (mutex.WaitOne(currentOneTryTimeout))
							{
								return true;
							}
						}
						catch (AbandonedMutexException)
						{
							// The previous owner ended without releasing it; ownership has passed to this thread.
							return true;
						}
						
						// Slices double as 50, 100, 200 … 6400 ms, then stay at 10000 ms. The
						// timeout is only checked between slices, so a slice can run past it.
						currentOneTryTimeout = Math.Min(currentOneTryTimeout * 2, maxOneTryTimeout);
					}

					cancellationToken.ThrowIfCancellationRequested();
					
					return false;
				}
			}

			public void Unlock()
			{
				// A Mutex can only be released by the thread that acquired it.
				this.mutex.ReleaseMutex();
			}
		}
	}
}
