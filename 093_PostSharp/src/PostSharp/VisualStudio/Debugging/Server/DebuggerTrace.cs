/*
 * Formats trace lines and sends them as custom debugger messages, using a runtime instance and
 * debugger thread that each calling thread stores through SetContext. Message stamps each line
 * with the time, process id and managed thread id. When the thread id is unknown, it reads the
 * m_ManagedThreadId field of the thread's managed object through ICorDebug. For a runtime instance
 * inside a Monitor component, messages are queued and sent from a background task running under
 * the monitor extension component. Otherwise they are sent at once, and send failures are
 * swallowed.
 */
using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.CorDebugInterop;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Threading;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// Provides helper methods for sending debugger trace messages.
    /// </summary>
    internal class DebuggerTrace
    {
        /// <summary>
        /// Debugger thread for the current thread, that must be setup at the beginning of every
        /// debugger support call.
        /// </summary>
        [ThreadStatic]
        private static DkmThread contextThread;


        /// <summary>
        /// Runtime instance for the current thread, that must be setup at the beginning of every
        /// debugger support call.
        /// </summary>
        [ThreadStatic]
        private static DkmRuntimeInstance contextRuntimeInstance;

        /// <summary>
        /// Gets the current instance of the <see cref="DebuggerTrace"/> class, or <c>null</c>
        /// if tracing is disabled.
        /// </summary>
        public static readonly DebuggerTrace Current;

        /// <summary>
        /// IsEnabled is read only once, here, so changing it after the first use of DebuggerTrace
        /// does not create or remove Current.
        /// </summary>
        static DebuggerTrace()
        {
            if ( DebuggerTraceSettings.IsEnabled )
                Current = new DebuggerTrace();
        }

        /// <summary>
        /// Both context fields are thread-static, so each thread that traces must call this first;
        /// until then Message on that thread sends nothing.
        /// </summary>
        public static void SetContext( DkmRuntimeInstance runtimeInstance, DkmThread thread )
        {
            contextRuntimeInstance = runtimeInstance;
            contextThread = thread;
        }


        public void Verbose( string text )
        {
            Message( DebuggerTraceSeverity.Verbose, text );
        }

        public void Verbose( FormattableString text )
        {
            Message( DebuggerTraceSeverity.Verbose, text.ToString() );
        }

        public void Info( string text )
        {
            this.Message( DebuggerTraceSeverity.Information, text );
        }


        public void Info( FormattableString text )
        {
            this.Message( DebuggerTraceSeverity.Information, text.ToString() );
        }

        public void Warning( string text )
        {
            Message( DebuggerTraceSeverity.Warning, text );
        }

        public void Warning( FormattableString text )
        {
            Message( DebuggerTraceSeverity.Warning, text.ToString() );
        }

        public void Error( string text )
        {
            Message( DebuggerTraceSeverity.Error, text );
        }

        public void Error( FormattableString text )
        {
            Message( DebuggerTraceSeverity.Error, text.ToString() );
        }


        /// <summary>
        /// Returns without sending anything unless both context values are set for the calling
        /// thread.
        /// </summary>
        public void Message( DebuggerTraceSeverity severity, string text )
        {
            // -1 marks an unknown id, either because there is no context thread or because
            // GetManagedThreadIdSafe returned null.
            var threadId = contextThread?.GetManagedThreadIdSafe() ?? -1;

            if ( contextThread != null && contextRuntimeInstance != null )
            {
                var clrRuntimeInstance = contextRuntimeInstance as DkmClrRuntimeInstance;

                // The costlier ICorDebug lookup runs only when the cheap query failed and the
                // runtime is a CLR one.
                if ( threadId < 0 && clrRuntimeInstance != null )
                {
                    try
                    {
                        var actualThreadId = GetManagedThreadIdFromCorDebug( clrRuntimeInstance );
                        if (actualThreadId != null)
                        {
                            threadId = actualThreadId.Value;
                        }
                    }
                    catch
                    {
                        // Ignore exceptions - this data is used purely for diagnostics
                    }
                }

                // Thread ids are zero-padded to three digits, so 7 prints as T007 and an
                // unresolved -1 as T-001.
                var message = DkmCustomMessage.Create(
                    contextThread.Process.Connection,
                    contextThread.Process,
                    DebuggerExtension.SourceId,
                    (int) MessageType.DebuggerTraceMessage,
                    string.Format(
                        "{0:T} P{1} T{2:D3} {3}{4}",
                        DateTime.Now,
                        contextThread.Process?.LivePart?.Id,
                        threadId,
                        text,
                        Environment.NewLine),
                    null );

                // Messages raised from a Monitor component are sent by DispatchMessages, which
                // initializes its worker thread for the monitor extension component first; each
                // message starts a task, but only one task at a time drains the queue.
                if ( clrRuntimeInstance != null &&
                     DkmComponentAnalyzer.GetComponentType( DkmClrRuntimeInstanceWrapper.Get( clrRuntimeInstance ) ) ==
                     DkmComponentType.Monitor )
                {
                    waitingMessages.Enqueue( message );
                    Task.Run( () => this.DispatchMessages() );
                }
                else 
                {
                    try
                    {
                        message.SendHigher();
                    }
                    catch ( Exception )
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the debugger thread to its managed thread object, then to that object's
        /// class, module metadata and field token, and returns null as soon as a checked HRESULT is
        /// non-zero or a cast fails.
        /// </summary>
        private static unsafe int? GetManagedThreadIdFromCorDebug(DkmClrRuntimeInstance clrRuntimeInstance)
        {
            var corThread = clrRuntimeInstance.GetCorThread( contextThread );

            ICorDebugValue valueObj;
            if (corThread.GetObject(out valueObj) != 0)
            {
                return null;
            }

            // GetObject may return a reference, which must be dereferenced to reach the object
            // whose fields can be read.
            var refValue = valueObj as ICorDebugReferenceValue;
            if (refValue != null)
            {
                int hr = refValue.Dereference(out valueObj);
                if ( hr != 0 )
                {
                    return null;
                }
            }

            var objectValue = valueObj as ICorDebugObjectValue;
            if (objectValue == null)
            {
                return null;
            }

            ICorDebugClass corClass;
            if (objectValue.GetClass(out corClass) != 0)
            {
                return null;              
            }

            ICorDebugModule module;
            corClass.GetModule(out module);
            // The metadata importer comes back as a raw IUnknown pointer and is wrapped as a COM
            // object so that the field can be looked up by name.
            var iid = typeof(IMetadataImport).GUID;
            IntPtr pUnknown;
            module.GetMetaDataInterface(ref iid, out pUnknown);
            var importer = Marshal.GetObjectForIUnknown(pUnknown) as IMetadataImport;
            if (importer == null)
            {
                return null;
            }

            uint mdClass;
            corClass.GetToken(out mdClass);

            var mdField = default(int);
            var getFieldByName = MetadataImportHelpers.GetFieldByName( importer, (int)mdClass, "m_ManagedThreadId", out mdField );
            if (!getFieldByName)
            {
                return null;
            }

            ICorDebugValue fieldValue;
            if (objectValue.GetFieldValue(corClass, (uint)mdField, out fieldValue) != 0)
            {
                return null;
            }

            var genericValue = fieldValue as ICorDebugGenericValue;
            if (genericValue == null)
            {
                return null;                
            }

            uint size;
            genericValue.GetSize(out size);
            var bits = new byte[size];

            // Pins the buffer so that the native GetValue call can write the field's raw bytes
            // into it.
            fixed (byte* pBits = &bits[0])
            {
                genericValue.GetValue(new IntPtr(pBits));
            }

            // Reads the first four bytes in machine byte order as the Int32 thread id.
            var managedThreadId = BitConverter.ToInt32(bits, 0);
            return managedThreadId;
        }

        /// <summary>
        /// Shared by all threads: Message enqueues here and DispatchMessages drains the queue.
        /// </summary>
        private static readonly ConcurrentQueue<DkmCustomMessage> waitingMessages = new ConcurrentQueue<DkmCustomMessage>();
        /// <summary>
        /// 0 means no dispatcher is running and 1 means one is; only DispatchMessages changes it.
        /// </summary>
        private static volatile int state;

        /// <summary>
        /// Must use directly Visual Studio Managed API to emit messages trough a Monitor
        /// component.
        /// </summary>
        private void DispatchMessages()
        {

            while ( true )
            {
                // Ensure only one thread is running.

                switch ( state )
                {
                    case 0:
                        // Claims the dispatcher role atomically, so when two tasks both read 0
                        // only one proceeds.
                        if ( Interlocked.CompareExchange( ref state, 1, 0 ) != 0 )
                        {
                            // Only one worker is allowed to run in paralle and it was not us.
                            return;
                        }

                        break;
                    default:
                        return;
                }

                // Run the thread.
                DkmCustomMessage message;
                bool isPreExistingComponent = false;
                try
                {
                    
                    // The out flag tells whether this thread was already initialized, so that the
                    // finally block uninitializes only what this call set up.
                    DkmComponentManager.InitializeThread(
                        DebuggerExtension.MonitorExtensionComponentId,
                        out isPreExistingComponent );

                    try
                    {
                        while (waitingMessages.TryDequeue(out message))
                        {
                            message.SendHigher();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception)
                {
                } 
                finally 
                {
                    // Releasing the role before the emptiness check lets a message enqueued during
                    // the drain be handled either by this loop or by a task started after the
                    // release.
                    state = 0;
                    if (!isPreExistingComponent)
                    {
                        DkmComponentManager.UninitializeThread(
                            DebuggerExtension.MonitorExtensionComponentId
                        );
                    }
                }

                // A message may have been enqueued while this worker held the role, and its own
                // task then returned at once; looping again makes sure it is still sent.
                if ( waitingMessages.IsEmpty )
                    return;
            }
        }
    }
}
