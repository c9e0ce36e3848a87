/*
 * Base for providers backed by .NET named semaphores: subclasses create or open the semaphore in
 * AccessImpl, and Get demands unrestricted permissions before wrapping the result in
 * SystemSemaphore. CreateSemaphoreSecurity builds an access list for subclasses to apply.
 */
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using PostSharp.Platform;

namespace PostSharp.Platform.NetStandard
{
	internal abstract class SystemSemaphoreProvider : ISystemSemaphoreProvider
	{
		protected abstract Semaphore AccessImpl(int initialCount, int maximumCount, string name, out bool createdNew);

		public ISystemSemaphore Get(int initialCount, int maximumCount, string name, out bool createdNew)
		{
			new PermissionSet(PermissionState.Unrestricted).Demand();

			return new SystemSemaphore(this.AccessImpl(initialCount, maximumCount, name, out createdNew));
		}

		protected static SemaphoreSecurity CreateSemaphoreSecurity()
		{
			var semaphoreSecuity = new SemaphoreSecurity();

			// One allow rule giving the World SID (Everyone) full control.
			var semaphoreRule = new SemaphoreAccessRule(
				new SecurityIdentifier(WellKnownSidType.WorldSid, null),
				SemaphoreRights.FullControl,
				AccessControlType.Allow);
			semaphoreSecuity.AddAccessRule(semaphoreRule);

			return semaphoreSecuity;
		}
	}
}
