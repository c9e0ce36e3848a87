/*
 * Signals cancellation across processes through a named semaphore with count 0 and maximum 1:
 * Cancel releases it, and RegisterHandler has the thread pool run the action once when the
 * semaphore is signaled.
 */
using System;
using PostSharp.Platform;
using System.Threading;

namespace PostSharp.Platform.NetStandard
{
	internal class NetStandardOnWindowsCancellationProvider : ISystemCancellationProvider
	{
		private class Cancellation : ISystemCancellation
		{
			private Semaphore semaphore;

			public Cancellation(Semaphore semaphore)
			{
				this.semaphore = semaphore;
			}

			public void Cancel()
			{
				semaphore.Release();
			}

			public void Dispose()
			{
				semaphore.Dispose();
			}

			public void RegisterHandler(Action action)
			{
				ThreadPool.RegisterWaitForSingleObject(semaphore, (x, y) => action(), null, -1, true);
			}
		}
		
		public ISystemCancellation Create(string name)
		{
			// If a semaphore with this name already exists, this opens it instead of creating one.
			var semaphore = new Semaphore(0, 1, name);
			return new Cancellation(semaphore);
		}

		public ISystemCancellation GetExisting(string name)
		{
			var semaphore = Semaphore.OpenExisting(name);
			return new Cancellation(semaphore);
		}
	}
}
