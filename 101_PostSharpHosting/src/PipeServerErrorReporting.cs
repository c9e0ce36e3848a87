/*
 * Appends a message prefixed with the local long time to a log file in the temp folder named after
 * the process's main module, so app.exe gives app.log. string.Format runs only when arguments are
 * given, and any failure is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Global error logging service. Should be used only by pipe server.
    /// </summary>
    internal static class PipeServerErrorReporting
    {
        public static void Log(string format, params object[] args)
        {
            try
            {
                string message;
                if (args == null || args.Length == 0)
                {
                    message = format;
                }
                else
                {
                    message = string.Format(format, args);
                }

                message = DateTime.Now.ToLongTimeString() + " " + message;

                string path = Path.Combine(
                    Path.GetTempPath(),
                    Path.ChangeExtension(Process.GetCurrentProcess().MainModule.ModuleName, "log"));
                File.AppendAllText(path, message);
            }
            catch
            {
            }
        }
    }
}
