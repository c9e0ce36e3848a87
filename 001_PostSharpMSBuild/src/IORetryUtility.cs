/*
 * Retries a caller-supplied operation on a source and destination file until it succeeds, a
 * non-lock exception escapes, cancellation is requested or the timeout elapses. ProcessFile sleeps
 * 50 ms after each lock exception and logs a single warning once the warning delay has passed.
 * Where the resource monitor supports it, both the warning and the final error name the processes
 * locking each file, using AppendLockingProcesses. A timeout or cancellation returns false and
 * does not throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.MSBuild
{
    internal static class IORetryUtility
    {
        /// <summary>
        /// Repeatedly calls a delegate while an expected exception is thrown.
        /// </summary>
        /// <param name="source">Source file.</param>
        /// <param name="destination">Destination file.</param>
        /// <param name="action">Delegate to retry (<paramref name="source"/>, <paramref name="destination"/>).</param>
        /// <param name="description">Description of the action, for logging.</param>
        /// <param name="timeout">Maximal time to wait.</param>
        /// <param name="warningTimeout">Time to wait before showing a warning.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>True if the operation was successful, otherwise false.</returns>
        public static bool ProcessFile(
            string source,
            string destination,
            Action<string, string> action,
            string description,
            System.TimeSpan timeout,
            System.TimeSpan warningTimeout,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            // The monitor is fetched once, before the loop, because both the warning and the final
            // error message use it.
            var resourceMonitor = SystemServiceLocator.GetService<IResourceMonitorService>(true);

            // Both deadlines are absolute times measured from the same start. With a timeout of 30
            // s and a warning timeout of 5 s, the warning appears after about 5 s and the error
            // after 30 s. If the warning timeout is not shorter than the timeout, no warning is
            // ever logged.
            var timeoutDate = DateTime.Now + timeout;
            var warningDate = DateTime.Now + warningTimeout;

            bool warningLogged = false;

            // A zero or negative timeout skips the loop, so the action is never attempted and the
            // method logs the error and returns false.
            while (DateTime.Now < timeoutDate)
            {
                // Cancellation is checked before each attempt and ends the call with false rather
                // than an exception.
                if (cancellationToken.IsCancellationRequested)
                {
                    logger.LogError("Cannot {0}: the task has been canceled.", description);
                    return false;
                }

                // The warningLogged flag limits each call to at most one warning.
                if (DateTime.Now > warningDate && !warningLogged)
                {
                    if (resourceMonitor.IsGetProcessesUsingFilesSupported)
                    {
                        var message = new StringBuilder();
                        message.AppendFormat(CultureInfo.InvariantCulture, "Cannot {0}. ", description);
                        AppendLockingProcesses(resourceMonitor, message, source, "source");
                        AppendLockingProcesses(resourceMonitor, message, destination, "destination");
                        message.AppendFormat(CultureInfo.InvariantCulture, "Waiting {0}.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", timeout);

                        logger.LogWarning(message.ToString());
                    }
                    else
                    {
                        logger.LogWarning("Cannot {0}: one of the files is locked by another process. Waiting {1}. Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", description, timeout);
                    }

                    warningLogged = true;
                }
                try
                {
                    var destinationDirectory = Path.GetDirectoryName(destination);
                    // GetDirectoryName returns an empty string for a bare file name, which means
                    // the current directory, so nothing is created.
                    if (destinationDirectory != "" && !Directory.Exists(destinationDirectory))
                    {
                        // Directory creation sits inside the try, so a lock exception raised here
                        // is retried like one from the action.
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    action(source, destination);
                    return true;
                }
                catch (Exception exception)
                {
                    // Only lock exceptions are retried. Any other exception is rethrown unchanged
                    // to the caller.
                    if (FileSystemHelper.IsLockException(exception))
                    {
                        // Hibernate for a little while...

                        System.Threading.Thread.Sleep(50);

                        continue;
                    }

                    throw;
                }
            }

            // This point is reached only after the deadline has passed without a successful
            // attempt.
            var errorMessage = new StringBuilder();
            errorMessage.AppendFormat(CultureInfo.InvariantCulture, "Cannot {0}. ", description);
            AppendLockingProcesses(resourceMonitor, errorMessage, source, "source");
            AppendLockingProcesses(resourceMonitor, errorMessage, destination, "destination");
            errorMessage.AppendFormat(CultureInfo.InvariantCulture, "Waiting {0} did not help.  Waiting time can be configured through the \"PostSharpLockedFileTimeout\" MSBuild property.", timeout);
            logger.LogError(errorMessage.ToString());

            return false;
        }

        /// <summary>
        /// Append to a message, the name of all processes that have locked a given file.
        /// </summary>
        private static void AppendLockingProcesses(IResourceMonitorService resourceMonitor, StringBuilder message, string file, string role)
        {
            var isFirst = true;
            var processes = resourceMonitor.GetProcessesUsingFiles(new[] {file});

            // A null or empty result appends nothing, so the message simply omits this file's
            // role.
            if (processes != null && processes.Count > 0)
            {
                message.AppendFormat(CultureInfo.InvariantCulture, "The {0} file is locked by the following process(es): ", role);
                foreach (var process in processes)
                {
                    // The separator goes before every entry except the first, giving "a (1), b
                    // (2)".
                    if (isFirst)
                        isFirst = false;
                    else
                        message.Append(", ");

                    // A failure while reading a process's name or id is swallowed, so that entry
                    // is left empty after its separator.
                    try
                    {
                        message.AppendFormat(CultureInfo.InvariantCulture, "{0} ({1})", process.ProcessName, process.Id);
                    }
                    catch
                    {
                    }
                }

                // The sentence is closed here so the text appended next starts cleanly.
                message.Append(". ");
            }
        }
    }
}
