/*
 * Adapts the client logger interface to the console. Errors, fatal messages and exceptions go to
 * standard error; everything else goes to standard output, most of it with a severity prefix.
 * Verbose output is dropped unless IsVerbose is set.
 */
using System;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    class ConsoleLogAdapter : Client.ILogger
    {
        /// <summary>
        /// Set by PostSharpCompiler.Create from the /Verbose config option after the adapter has
        /// been handed to the build client.
        /// </summary>
        public bool IsVerbose { get; set; }

        public void LogMessageFromText(string lineOfText)
        {
            Console.WriteLine(lineOfText);
        }

        public void LogVerbose(string format, params object[] args)
        {
            if (IsVerbose)
                Console.WriteLine($"verbose : {format}", args);
        }

        public void LogMessage(string format, params object[] args)
        {
            Console.WriteLine($"message : {format}", args);
        }

        public void LogWarning(string format, params object[] args)
        {
            Console.WriteLine($"warning : {format}", args);
        }

        public void LogError(string format, params object[] args)
        {
            Console.Error.WriteLine($"error : {format}", args);
        }

        public void LogException(Exception e)
        {
            Console.Error.WriteLine(e.ToString());
        }

        public void LogMessage(Client.ClientMessage message)
        {
            var description = message.ToString();
            switch (message.Severity)
            {
                case Client.ClientMessageSeverity.Verbose:
                    if (IsVerbose)
                        Console.WriteLine(description);
                    break;
                case Client.ClientMessageSeverity.Error:
                case Client.ClientMessageSeverity.Fatal:
                    Console.Error.WriteLine(description);
                    break;
                // Every severity other than Verbose, Error and Fatal is written to standard output
                // with no verbosity check.
                default:
                    Console.WriteLine(description);
                    break;
            }
        }
    }
}
