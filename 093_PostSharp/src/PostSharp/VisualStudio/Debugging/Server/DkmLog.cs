/*
 * Turns log calls into debugger custom messages and sends them to the higher debugger component
 * from a background task. All four severity helpers go through Message, which formats the text. If
 * the calling thread has set CurrentProcess, Message wraps the text as a message with code 20,
 * queues it and starts a dispatch task. The shared state flag lets one dispatch task at a time
 * drain the queue; any other task returns at once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Debugger;

namespace PostSharp.VisualStudio.Debugging.Server
{
    internal enum DkmLogSeverity
    {
        Verbose,
        Information,
        Warning,
        Error
    }

    internal class DkmLog
    {
        [ThreadStatic]
        public static DkmProcess CurrentProcess;

        private static readonly ConcurrentQueue<DkmCustomMessage> waitingMessages = new ConcurrentQueue<DkmCustomMessage>();
        /// <summary>
        /// 0 means no task is draining; 1 means a task holds the queue.
        /// </summary>
        static volatile int state;

        public static void Verbose(string text, params object[] args)
        {
            Message(DkmLogSeverity.Verbose, text, args);
        }


        public static void Information(string text, params object[] args)
        {
            Message(DkmLogSeverity.Information, text, args);
        }


        public static void Warning(string text, params object[] args)
        {
            Message(DkmLogSeverity.Warning, text, args);
        }


        public static void Error(string text, params object[] args)
        {
            Message(DkmLogSeverity.Error, text, args);
        }


        public static void Message(DkmLogSeverity severity, string text, params object[] args)
        {
            // Formatting happens only when arguments are given, so a text containing braces but no
            // arguments passes through unchanged.
            if (args != null && args.Length > 0)
                text = string.Format(text, args);

            if (CurrentProcess != null)
            {
                var message = DkmUtilities.CreateSerializedMessage(CurrentProcess.Connection, CurrentProcess, DebuggerExtension.SourceId, 20, text + Environment.NewLine);
                waitingMessages.Enqueue(message);
                Task.Run(DispatchMessages);
            }
        }


        private static void DispatchMessages()
        {
            do
            {
                // Claims the flag atomically; a task that loses returns, relying on the holder's
                // final queue check to send its message.
                if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                {
                    return;
                }

                DkmCustomMessage message;
                var initialized = false;
                try
                {
                    DkmComponentManager.InitializeThread(Guid.Parse("F0B29009-1800-40B5-A7ED-1485B17F7828"), out initialized);
                    while (waitingMessages.TryDequeue(out message))
                        message.SendHigher();
                }
                finally
                {
                    if (!initialized)
                        DkmComponentManager.UninitializeThread(Guid.Parse("F0B29009-1800-40B5-A7ED-1485B17F7828"));
                }


                state = 0;
            } while (!waitingMessages.IsEmpty);
        }
    }
}
