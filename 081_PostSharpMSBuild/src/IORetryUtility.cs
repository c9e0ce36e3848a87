/*
 * Retries a file operation that fails on a locked file until a timeout passes, and returns true on
 * success or false on cancellation or timeout. ProcessFile loops over the attempts, logs one
 * warning once the warning delay has passed, and logs one error at the deadline. Both messages use
 * AppendLockingProcesses to name the processes holding the source or destination file, when the
 * platform can tell.
 */
using PostSharp.Compiler.Client;
using PostSharp.Sdk.Utilities;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PostSharp.MSBuild
{
	internal static class IORetryUtility
	{
		public static bool ProcessFile( string source, string destination, Action<string, string> action, string description, TimeSpan timeout, TimeSpan warningTimeout, ILogger logger, CancellationToken cancellationToken )
		{
			// Both deadlines are fixed once from the start time. With a 10 s timeout and a 100 ms
			// warning timeout, the warning comes after about 100 ms and the error after about 10
			// s.
			var end = DateTime.Now + timeout;
			var warningTime = DateTime.Now + warningTimeout;
			bool warningDone = false;

			while ( DateTime.Now < end )
			{
				if ( cancellationToken.IsCancellationRequested )
				{
					logger.LogError( "Cannot {0}: the task has been canceled.", description );
					return false;
				}

				// warningDone keeps the warning to one per call.
				if ( DateTime.Now > warningTime && !warningDone )
				{
					if ( FileSystemHelper.IsFileInUseDetectionSupported )
					{
						StringBuilder messageBuilder = new StringBuilder();
						messageBuilder.AppendFormat( CultureInfo.InvariantCulture, "Cannot {0}. ", description );
						AppendLockingProcesses( messageBuilder, source, "source" );
						AppendLockingProcesses( messageBuilder, destination, "destination" );
						messageBuilder.AppendFormat( CultureInfo.InvariantCulture, "Waiting {0}.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", timeout );
						logger.LogWarning( messageBuilder.ToString() );
					}
					else
					{
						logger.LogWarning( "Cannot {0}: one of the files is locked by another process. Waiting {1}. Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", description, timeout );
					}

					warningDone = true;
				}

				try
				{
					var directory = Path.GetDirectoryName( destination );
					if ( !Directory.Exists( directory ) )
						Directory.CreateDirectory( directory );

					// An existing destination is deleted first, so the action never has to
					// overwrite it; a locked destination fails here and is retried.
					if ( File.Exists( destination ) )
						File.Delete( destination );

					action( source, destination );
					return true;
				}
				catch ( Exception ex )
				{
					// Only lock failures are retried, 50 ms apart; any other exception propagates
					// to the caller.
					if ( FileSystemHelper.IsLockException( ex ) )
					{
						// Will retry.
						Thread.Sleep( 50 );
					}
					else
					{
						throw;
					}
				}
			}

			StringBuilder errorBuilder = new StringBuilder();
			errorBuilder.AppendFormat( CultureInfo.InvariantCulture, "Cannot {0}. ", description );
			AppendLockingProcesses( errorBuilder, source, "source" );
			AppendLockingProcesses( errorBuilder, destination, "destination" );
			errorBuilder.AppendFormat( CultureInfo.InvariantCulture, "Waiting {0} did not help.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", timeout );
			logger.LogError( errorBuilder.ToString() );
			return false;
		}

		private static void AppendLockingProcesses( StringBuilder message, string file, string role )
		{
			bool isFirst = true;
			IList<Process> lockingProcesses = FileSystemHelper.GetProcessesUsingFiles( new[] { file } );

			if ( lockingProcesses != null && lockingProcesses.Count > 0 )
			{
				message.AppendFormat( CultureInfo.InvariantCulture, "The {0} file is locked by the following process(es): ", role );

				foreach ( Process lockingProcess in lockingProcesses )
				{
					if ( isFirst )
					{
						isFirst = false;
					}
					else
					{
						message.Append( ", " );
					}

					// Reading a process name can fail, for example if the process has exited; that
					// entry is then left out, though its separator is already written.
					try
					{
						message.AppendFormat( CultureInfo.InvariantCulture, "{0} ({1})", lockingProcess.ProcessName, lockingProcess.Id );
					}
					catch
					{

					}
				}

				message.Append( ". " );
			}
		}
	}
}
