/*
 * A semaphore service that limits nothing: every wait returns true at once, Release reports 0, and
 * each Get claims createdNew.
 */
namespace PostSharp.Platform.NetStandard
{
	internal class NetStandardDisabledSemaphoreProvider : ISystemSemaphoreProvider
	{
		public ISystemSemaphore Get(int initialCount, int maximumCount, string name, out bool createdNew)
		{
			createdNew = true;
			return new Semaphore();
		}
		
		private class Semaphore : ISystemSemaphore
		{
			public void Dispose()
			{
				
			}

			public int Release()
			{
				return 0;
			}

			public bool WaitOne()
			{
				return true;
			}

			public bool WaitOne(int millisecondsTimeout)
			{
				return true;
			}
		}
	}
}
