/*
 * Extension methods on a thread record address that tell whether it is the process's main thread
 * and give it a display name. GetName uses the stored name first and falls back to a fixed label
 * only for the main thread.
 */
using System;
using System.Diagnostics;
using PostSharp.Frigate.FileFormat.Access;

namespace PostSharp.Frigate.FileFormat.Structure
{
    internal static class ThreadAddressExtensions
    {
        public unsafe static bool IsMainThread(this RecordAddress<ThreadRecord> thread)
        {
            ThreadRecord* threadRecord = thread.Record;
            // The main thread id comes from the owning process, reached through page, section and
            // file.
            return thread.Page.Section.File.Process.MainThreadId == threadRecord->ManagedThreadId;
        }

        public unsafe static string GetName(this RecordAddress<ThreadRecord> thread)
        {
            // Try to get the thread name from the thread record.
            ThreadRecord* threadRecord = thread.Record;
            String name = thread.Page.ReadString(threadRecord->ThreadName);

            // Apply name conventions for threads without thread name.
            if (name == null)
            {
                if (thread.IsMainThread())
                {
                    name = "Main Thread";
                }
                else
                {
                    // An unnamed thread that is not the main thread gets no name, so callers must
                    // handle null.
                    return null;
                }
            }

            return name;
        }
    }
}
