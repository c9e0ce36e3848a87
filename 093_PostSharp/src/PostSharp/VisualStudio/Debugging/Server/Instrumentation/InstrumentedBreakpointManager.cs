/*
 * Caches breakpoints in two tables: global ones keyed by module, method id and IL offset, and
 * thread-limited ones also keyed by thread. Every caller asking for the same location therefore
 * shares one InstrumentedBreakpoint. When the runtime reports a hit, MatchesActiveContext and
 * FindInstance map the runtime breakpoint back through the same keys to an instance owned by a
 * frame.
 */
using System;
using System.Collections.Concurrent;
using MicrosoftDiagnostics = Microsoft.VisualStudio.Debugger.Clr;
using System.Collections.Generic;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal sealed class InstrumentedBreakpointManager
    {
        private readonly ConcurrentDictionary<GlobalKey, InstrumentedBreakpoint> _globalBreakpoints
            = new ConcurrentDictionary<GlobalKey, InstrumentedBreakpoint>();

        private readonly ConcurrentDictionary<ThreadSpecificKey, InstrumentedBreakpoint> _threadSpecificBreakpoints
            = new ConcurrentDictionary<ThreadSpecificKey, InstrumentedBreakpoint>();

        /// <summary>
        /// The native offset reaches only the constructor and is not part of the key. Get(m, id,
        /// -1, 42) followed by Get(m, id, 7, 42) returns the first breakpoint, which was built with
        /// native offset -1.
        /// </summary>
        public InstrumentedBreakpoint Get(IRuntimeModuleInstance moduleInstance,
            MicrosoftDiagnostics.DkmClrMethodId methodId, int nativeOffset, int ilOffset)
        {
            return this._globalBreakpoints.GetOrAdd(new GlobalKey(moduleInstance, methodId, ilOffset), _ =>
                new InstrumentedBreakpoint(moduleInstance, methodId, nativeOffset, ilOffset));
        }

        /// <summary>
        /// The key includes the thread, so the same location on two threads yields two breakpoints.
        /// </summary>
        public InstrumentedBreakpoint Get(IRuntimeThread thread, IRuntimeModuleInstance moduleInstance,
            MicrosoftDiagnostics.DkmClrMethodId methodId, int nativeOffset, int ilOffset)
        {
            return this._threadSpecificBreakpoints.GetOrAdd(
                new ThreadSpecificKey(thread, moduleInstance, methodId, ilOffset),
                _ => new InstrumentedBreakpoint(thread, moduleInstance, methodId, nativeOffset, ilOffset));
        }

        /// <summary>
        /// Returns null for breakpoints this extension did not create: no runtime instance, a
        /// different source id, or no method id. Thread-limited ones match at once. A global one
        /// matches only if an async frame of the thread has an instance under its call id. If the
        /// state lists call ids 3 and 8 and an instance exists for 8, the result is true; with no
        /// match, or no entry in the global table, it is false.
        /// </summary>
        public bool? MatchesActiveContext(RuntimeThreadState threadState, IRuntimeBreakpoint runtimeBreakpoint)
        {
            if (runtimeBreakpoint.RuntimeInstance == null)
            {
                return null;
            }

            if (runtimeBreakpoint.SourceId != DebuggerExtensionIds.SourceId)
            {
                return null;
            }

            if (runtimeBreakpoint.MethodId == null)
            {
                return null;
            }

            if (runtimeBreakpoint.Thread != null)
            {
                return true;
            }
            else if (this._globalBreakpoints.TryGetValue(
                         new GlobalKey(runtimeBreakpoint.ModuleInstance, runtimeBreakpoint.MethodId.Value,
                             runtimeBreakpoint.IlOffset), out InstrumentedBreakpoint instrumentedBreakpoint))
            {
                foreach (var asyncFrame in threadState.AsyncFrames)
                {
                    if (instrumentedBreakpoint.GetInstance(asyncFrame.AsyncCallId) != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same filters, then picks the table according to whether the runtime
        /// breakpoint has a thread. Frames are scanned from the last index down, so if several
        /// frames own an instance, the highest index wins. Returns null when nothing matches.
        /// </summary>
        public InstrumentedBreakpointInstance? FindInstance(IReadOnlyList<InstrumentedFrame> frames,
            IRuntimeBreakpoint runtimeBreakpoint)
        {
            if (runtimeBreakpoint.RuntimeInstance == null)
            {
                return null;
            }

            if (runtimeBreakpoint.SourceId != DebuggerExtensionIds.SourceId)
            {
                return null;
            }

            if (runtimeBreakpoint.MethodId == null)
            {
                return null;
            }

            if (runtimeBreakpoint.Thread == null)
            {
                if (this._globalBreakpoints.TryGetValue(
                        new GlobalKey(runtimeBreakpoint.ModuleInstance, runtimeBreakpoint.MethodId.Value,
                            runtimeBreakpoint.IlOffset), out InstrumentedBreakpoint instrumentedBreakpoint))
                {
                    for (int i = frames.Count - 1; i >= 0; i--)
                    {
                        var instance = instrumentedBreakpoint.GetInstance(frames[i]);
                        if (instance != null)
                        {
                            return instance;
                        }
                    }
                }
            }
            else
            {
                if (this._threadSpecificBreakpoints.TryGetValue(
                        new ThreadSpecificKey(runtimeBreakpoint.Thread, runtimeBreakpoint.ModuleInstance,
                            runtimeBreakpoint.MethodId.Value, runtimeBreakpoint.IlOffset),
                        out InstrumentedBreakpoint instrumentedBreakpoint))
                {
                    for (int i = frames.Count - 1; i >= 0; i--)
                    {
                        var instance = instrumentedBreakpoint.GetInstance(frames[i]);
                        if (instance != null)
                        {
                            return instance;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Equality compares the module instance by reference, the method id and the IL offset. The
        /// hash combines the same three values, so equal keys hash alike.
        /// </summary>
        private readonly struct GlobalKey(
            IRuntimeModuleInstance moduleInstance,
            MicrosoftDiagnostics.DkmClrMethodId methodId,
            int ilOffset)
            : IEquatable<GlobalKey>
        {
            private readonly IRuntimeModuleInstance _moduleInstance = moduleInstance;
            private readonly MicrosoftDiagnostics.DkmClrMethodId _methodId = methodId;
            private readonly int _ilOffset = ilOffset;

            public override bool Equals(object? obj)
            {
                if (obj is GlobalKey other)
                {
                    return this.Equals(other);
                }

                return false;
            }

            public bool Equals(GlobalKey other)
            {
                return this._methodId == other._methodId && this._moduleInstance == other._moduleInstance &&
                       this._ilOffset == other._ilOffset;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(this._moduleInstance, this._methodId, this._ilOffset);
            }
        }

        /// <summary>
        /// The thread is added to the key and, like the module, is compared by reference.
        /// ConcurrentDictionary's default comparer uses IEquatable&lt;T&gt;.Equals, so that
        /// overload serves lookups.
        /// </summary>
        private readonly struct ThreadSpecificKey(
            IRuntimeThread thread,
            IRuntimeModuleInstance moduleInstance,
            MicrosoftDiagnostics.DkmClrMethodId methodId,
            int ilOffset)
            : IEquatable<ThreadSpecificKey>
        {
            private readonly IRuntimeThread _thread = thread;
            private readonly IRuntimeModuleInstance _moduleInstance = moduleInstance;
            private readonly MicrosoftDiagnostics.DkmClrMethodId _methodId = methodId;
            private readonly int _ilOffset = ilOffset;

            public bool Equals(ThreadSpecificKey other)
            {
                return this._methodId == other._methodId && this._moduleInstance == other._moduleInstance &&
                       this._thread == other._thread && this._ilOffset == other._ilOffset;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(this._thread, this._moduleInstance, this._methodId, this._ilOffset);
            }
        }
    }
}
