/*
 * A no-op cancellation service: Create and GetExisting each return a fresh object sharing no
 * state, so Cancel never reaches any registered handler.
 */
using System;

namespace PostSharp.Platform.NetStandard
{
	internal class NetStandardDisabledCancellationProvider : ISystemCancellationProvider
	{
		public ISystemCancellation Create(string name)
		{
			return new Cancellation();
		}

		public ISystemCancellation GetExisting(string name)
		{
			return new Cancellation();
		}

		private class Cancellation : ISystemCancellation
		{
			public void Cancel()
			{
				
			}

			public void Dispose()
			{

			}

			public void RegisterHandler(Action action)
			{

			}
		}
	}
}
