/*
 * Creates or opens a named Windows semaphore and, only when this call created it, grants full
 * control to the Everyone (World) SID so processes under other accounts can open it.
 */
using System.Security.AccessControl;
using System.Threading;
using PostSharp.Platform;

namespace PostSharp.Platform.NetCoreApp
{
	internal class NetCoreAppOnWindowsSemaphoreProvider : NetStandard.SystemSemaphoreProvider
	{
		protected override Semaphore AccessImpl(int initialCount, int maximumCount, string name, out bool createdNew)
		{
			var semaphore = new Semaphore(initialCount, maximumCount, name, out createdNew);

			if (createdNew)
			{
				// NetStandard DLL doesn't have Get/SetAccessControl
				var semaphoreSecurity = CreateSemaphoreSecurity();
				semaphore.SetAccessControl(semaphoreSecurity);
			}

			return semaphore;
		}
	}
}
