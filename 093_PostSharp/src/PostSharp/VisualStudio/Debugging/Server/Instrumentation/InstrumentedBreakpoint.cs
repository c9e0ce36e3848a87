/*
 * Wraps one runtime breakpoint at an IL offset in a method, optionally limited to a thread, and
 * shares it among per-frame instances. CreateInstance adds an instance and enables the runtime
 * breakpoint when the first instance appears. RemoveInstance, reached through instance disposal,
 * disables it once none remain. A second map by async call id lets hits be matched to async
 * frames.
 */
using System;
using System.Collections.Concurrent;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using MicrosoftDebugger = Microsoft.VisualStudio.Debugger;
using MicrosoftDiagnostics = Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal sealed class InstrumentedBreakpoint : MicrosoftDebugger.DkmDataItem
    {
        /// <summary>
        /// SpinLock is a mutable struct, so this field must stay non-readonly; a readonly or copied
        /// field would make Enter and Exit act on copies.
        /// </summary>
        private System.Threading.SpinLock
            _runtimeBreakpointLock; // Prevent parallel access to the _runtimeBreakpoint object.

        public IRuntimeModuleInstance ModuleInstance { get; }
        public MicrosoftDiagnostics.DkmClrMethodId MethodId { get; }
        public int IlOffset { get; }

        /// <summary>
        /// Volatile so that the unlocked fast-path checks see the latest value. It is written only
        /// while the lock is held.
        /// </summary>
        private volatile bool _isEnabled;

        public bool IsEnabled => this._isEnabled;

        /// <summary>
        /// Maps an async call id to the first instance added for that call. MatchesActiveContext
        /// uses it because it has only call ids.
        /// </summary>
        private readonly ConcurrentDictionary<long, InstrumentedBreakpointInstance> _asyncCallIdLookup;

        /// <summary>
        /// Holds one instance per frame. Whether this set is empty decides if the runtime
        /// breakpoint stays enabled.
        /// </summary>
        private readonly ConcurrentDictionary<InstrumentedFrame, InstrumentedBreakpointInstance> _instances;
        private readonly IRuntimeBreakpoint _runtimeBreakpoint;

        /// <summary>
        /// A global breakpoint, created by passing a null thread.
        /// </summary>
        public InstrumentedBreakpoint(IRuntimeModuleInstance moduleInstance,
            MicrosoftDiagnostics.DkmClrMethodId methodId, int nativeOffset, int ilOffset)
        {
            this.ModuleInstance = moduleInstance;
            this.MethodId = methodId;
            this.IlOffset = ilOffset;
            this._instances = new ConcurrentDictionary<InstrumentedFrame, InstrumentedBreakpointInstance>();
            this._asyncCallIdLookup = new ConcurrentDictionary<long, InstrumentedBreakpointInstance>();
            this._runtimeBreakpoint
                = this.ModuleInstance.RuntimeInstance.CreateBreakpoint(null, this.ModuleInstance, this.MethodId,
                    nativeOffset, this.IlOffset, this);
        }

        /// <summary>
        /// Passing the thread limits the runtime breakpoint to that thread.
        /// </summary>
        public InstrumentedBreakpoint(IRuntimeThread thread, IRuntimeModuleInstance moduleInstance,
            MicrosoftDiagnostics.DkmClrMethodId methodId, int nativeOffset, int ilOffset)
        {
            this.ModuleInstance = moduleInstance;
            this.MethodId = methodId;
            this.IlOffset = ilOffset;
            this._instances = new ConcurrentDictionary<InstrumentedFrame, InstrumentedBreakpointInstance>();
            this._runtimeBreakpoint
                = this.ModuleInstance.RuntimeInstance.CreateBreakpoint(thread, this.ModuleInstance, this.MethodId,
                    nativeOffset, this.IlOffset, this);
        }

        /// <summary>
        /// ContainsKey is a cheap exit, and TryAdd settles races, so only the winning add records
        /// the instance on the frame and in the call id map. Enabling uses double-checked locking:
        /// _isEnabled is read without the lock and again inside it, so Enable runs once per
        /// off-to-on change even when frames arrive concurrently.
        /// </summary>
        public void CreateInstance(InstrumentedFrame frame, BreakpointKind kind)
        {
            if (this._instances.ContainsKey(frame))
            {
                // Do not log anything.
                return;
            }

            var instance = new InstrumentedBreakpointInstance(this, frame, kind);

            if (!this._instances.TryAdd(frame, instance))
            {
                // Do not log anything.
                return;
            }

            DebuggerTrace.Current?.Info($"Creating breakpoint instance {instance}.");
            frame.AssociatedBreakpoints.Add(instance);

            if (frame is InstrumentedAsyncFrame asyncFrame)
            {
                // If another frame already registered this call id, TryAdd keeps the existing
                // entry.
                this._asyncCallIdLookup.TryAdd(asyncFrame.AsyncCallId, instance);
            }

            if (!this._isEnabled)
            {
                bool lockAcquired = false;

                try
                {
                    this._runtimeBreakpointLock.Enter(ref lockAcquired);

                    if (!this._isEnabled)
                    {
                        DebuggerTrace.Current?.Info($"Enabling breakpoint {this}.");
                        this._isEnabled = true;
                        this._runtimeBreakpoint.Enable();
                    }
                }
                finally
                {
                    if (lockAcquired)
                    {
                        this._runtimeBreakpointLock.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the entry for the instance's frame. When the set becomes empty, it disables the
        /// runtime breakpoint under the same double-checked lock used for enabling. A frame with no
        /// entry, as after an earlier removal, returns at once.
        /// </summary>
        public void RemoveInstance(InstrumentedBreakpointInstance breakpointInstance)
        {
            if (!this._instances.ContainsKey(breakpointInstance.Frame))
            {
                // Do not log anything.
                return;
            }

            DebuggerTrace.Current?.Info($"Removing breakpoint instance {breakpointInstance}.");
            this._instances.TryRemove(breakpointInstance.Frame, out _);

            if (breakpointInstance.Frame is InstrumentedAsyncFrame asyncFrame)
            {
                this._asyncCallIdLookup.TryRemove(asyncFrame.AsyncCallId, out _);
            }

            if (this._isEnabled && this._instances.IsEmpty)
            {
                bool lockAcquired = false;

                try
                {
                    this._runtimeBreakpointLock.Enter(ref lockAcquired);

                    // The check is repeated because a concurrent CreateInstance may have added an
                    // instance and enabled the breakpoint since the unlocked check.
                    if (this._isEnabled && this._instances.IsEmpty)
                    {
                        DebuggerTrace.Current?.Info($"Disabling breakpoint {this}.");
                        this._isEnabled = false;
                        this._runtimeBreakpoint.Disable();
                    }
                }
                finally
                {
                    if (lockAcquired)
                    {
                        this._runtimeBreakpointLock.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no instance is registered for the call id.
        /// </summary>
        public InstrumentedBreakpointInstance? GetInstance(long asyncCallId)
        {
            this._asyncCallIdLookup.TryGetValue(asyncCallId, out InstrumentedBreakpointInstance? instrumentedBreakpointInstance);
            return instrumentedBreakpointInstance;
        }

        /// <summary>
        /// Gets an eventual <see cref="InstrumentedBreakpointInstance"/> corresponding to an <see cref="InstrumentedFrame"/>.
        /// </summary>
        /// <param name="frame">An <see cref="InstrumentedFrame"/>.</param>
        /// <returns>
        /// An existing <see cref="InstrumentedBreakpointInstance"/> of this current instance or <c>null</c> if this
        /// current <see cref="InstrumentedBreakpoint"/> does not correspond to the <see cref="frame"/>.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// <see cref="frame"/> is <c>null</c>.
        /// </exception>
        public InstrumentedBreakpointInstance? GetInstance(InstrumentedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentException("Frame cannot be null.");
            }

            if (!this._instances.TryGetValue(frame, out InstrumentedBreakpointInstance? instrumentedBreakpointInstance))
            {
                return null;
            }

            return instrumentedBreakpointInstance;
        }

        public override string ToString()
        {
            return $"{this._runtimeBreakpoint}";
        }
    }
}
