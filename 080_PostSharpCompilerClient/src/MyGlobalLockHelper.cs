/*
 * Directory-based global lock that reports mutex failures as warnings, including the lock name and
 * exception message, through the supplied logger.
 */
using System;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Compiler.Client
{
	internal sealed class MyGlobalLockHelper : GlobalDirectoryLockHelper
	{
		private readonly ILogger log;

		public MyGlobalLockHelper(ILogger log, string directory) : base(directory)
		{
			this.log = log;
		}

		protected override void ReportMutexException(string mutexName, Exception ex)
		{
			this.log.LogWarning("Cannot acquire lock {0}: {1}.", mutexName, ex.Message);
		}
	}
}
