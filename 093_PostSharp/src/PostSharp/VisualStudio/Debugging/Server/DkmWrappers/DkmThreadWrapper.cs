using Microsoft.VisualStudio.CorDebugInterop;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Server.CorDebug;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    /// <summary>
    /// Wrapper around <see cref="DkmThread"/>.
    /// </summary>
    internal class DkmThreadWrapper : IRuntimeThread
    {
        private const int ThreadDoesNotExistErrorCode = -1842151349;

        private static ConditionalWeakTable<DkmThread, DkmThreadWrapper> instances = new ConditionalWeakTable<DkmThread, DkmThreadWrapper>();

        public static IRuntimeThread Get(DkmThread thread)
        {
            if (thread == null)
            {
                return null;
            }
            else
            {
                return instances.GetValue(thread, t => new DkmThreadWrapper(t));
            }
        }

        public DkmThread DkmThread { get; }

        public IRuntimeProcess Process => DkmProcessWrapper.Get(this.DkmThread.Process);

        public DkmThreadWrapper(DkmThread thread)
        {
            this.DkmThread = thread;
        }

        public StackFrame? GetTopStackFrame(IReflectionProvider reflectionProvider)
        {
            try
            {
                var dkmStackWalkFrame = this.DkmThread.GetTopStackWalkFrame(((DkmClrRuntimeInstanceWrapper)reflectionProvider.RuntimeInstance).DkmClrRuntimeInstance);
                return this.DecodeStackWalkFrame(reflectionProvider, dkmStackWalkFrame);
            }
            catch (DkmException e) when ((int)e.Code == ThreadDoesNotExistErrorCode)
            {
                return null;
            }
        }

        public IRuntimeStepper NewStep(IRuntimeInstance runtimeInstance, DkmStepKind stepKind, DkmStepUnit stepUnit = DkmStepUnit.Statement)
        {
            var topStackFrame = this.GetTopStackFrame(runtimeInstance.GetReflectionProvider());
            if (topStackFrame == null)
            {
                return null;
            }

            var address = DkmClrInstructionAddress.Create(((DkmClrRuntimeInstanceWrapper)runtimeInstance).DkmClrRuntimeInstance, ((DkmClrModuleInstanceWrapper)topStackFrame.Value.Method.DeclaringModule.RuntimeModuleInstance).DkmModuleInstance,
                topStackFrame.Value.Method.Id, (uint)topStackFrame.Value.NativeOffset, (uint)topStackFrame.Value.ILOffset, null);

            var stepper = DkmStepper.Create(this.DkmThread, address, (ulong)topStackFrame.Value.FrameBase, stepKind, stepUnit, DebuggerExtension.SourceId, clrSteppingCodePath: null, steppingAttributionStepper: null);

            stepper.Enable(false);

            return DkmStepperWrapper.Get(stepper);
        }

        private StackFrame[] CaptureStackFrames(IReflectionProvider reflectionProvider)
        {
            var currentFrames = this.DkmThread.GetCallStack(int.MaxValue);
            var frames = new StackFrame[currentFrames.Length];

            for (int i = 0; i < frames.Length; i++)
            {
                var stackFrame = currentFrames[currentFrames.Length - i - 1];
                frames[i] = this.DecodeStackWalkFrame(reflectionProvider, stackFrame);
            }

            return frames;
        }

        private StackFrame DecodeStackWalkFrame(IReflectionProvider reflectionProvider, Microsoft.VisualStudio.Debugger.CallStack.DkmStackWalkFrame stackWalkFrame)
        {
            if (stackWalkFrame.InstructionAddress is DkmClrInstructionAddress address)
            {
                var method = reflectionProvider.GetModule(DkmClrModuleInstanceWrapper.Get(address.ModuleInstance)).GetMethodDef(
                    address.MethodId.Token);
                return new StackFrame(method, (long)stackWalkFrame.FrameBase, (int)address.NativeOffset, (int)address.ILOffset);
            }
            else
            {
                return new StackFrame(null, (long)stackWalkFrame.FrameBase, -1, -1);
            }
        }

        /// <summary>
        /// Walks the async stack, i.e. the chain of awaiting state machines.
        /// </summary>
        /// <param name="reflectionProvider"></param>
        /// <param name="runtimeInstance"></param>
        /// <returns></returns>
        private AsyncFrame[] CaptureAsyncFrames(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance)
        {
            if (!disableAsyncStackWalk)
            {
                try
                {
                    return this.CaptureAsyncFramesInner(reflectionProvider, runtimeInstance);

                }
                catch (MissingMethodException)
                {
                    // We cannot lookup some methods when capturing async frames. This means that we cannot walk
                    // the async stack. When we receive this exception the first time, we abort, and we don't capture async frames anymore.

                    disableAsyncStackWalk = true;
                }
            }

            return Array.Empty<AsyncFrame>();
        }


        private AsyncFrame[] CaptureAsyncFramesInner(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance)
        {
            List<AsyncFrame> asyncFrames = new List<AsyncFrame>();

            var frames = this.DkmThread.GetCallStack(int.MaxValue);
            CorDebugFrame? stateMachineFrame = null;
            for (int i = frames.Length - 1; i >= 0; i--)
            {
                var stackFrame = frames[frames.Length - i - 1];
                if (stackFrame.InstructionAddress is DkmClrInstructionAddress address)
                {
                    var method = reflectionProvider.GetModule(DkmClrModuleInstanceWrapper.Get(address.ModuleInstance)).GetMethodDef(
                        address.MethodId.Token);
                    if (IsContinuationRunnerMethod(method))
                    {
                        break;
                    }
                    if (method.IsAsyncMoveNextMethod)
                    {
                        var corFrame = (ICorDebugILFrame)((DkmClrRuntimeInstanceWrapper)runtimeInstance).DkmClrRuntimeInstance.GetCorFrame(this.DkmThread, stackFrame.FrameBase, typeof(ICorDebugILFrame).GUID);
                        var corProcess = runtimeInstance.GetCorProcess();
                        var corDebugFrame = new CorDebugFrame(new CorDebugContext(reflectionProvider, corProcess, null), corFrame);
                        stateMachineFrame = corDebugFrame;
                        var stateMachineId = this.GetStateMachineIdFromFrame(reflectionProvider, runtimeInstance, corDebugFrame);
                        if (stateMachineId != null)
                        {
                            asyncFrames.Add(new AsyncFrame(stateMachineId.Value, method.AsyncKickOffMethod!, method));
                        }
                    }
                }
            }

            if (stateMachineFrame != null)
            {
                this.WalkAsyncStack(reflectionProvider, runtimeInstance, stateMachineFrame.Value, asyncFrames);
            }

            return asyncFrames.ToArray();
        }

        private static bool IsContinuationRunnerMethod(IReflectedMethod method)
        {
            // This is very hacky, but apparently is the only way to detect in a reasonable way (ie, faster than parsing the stack-trace
            // text and comparing strings) that the topmost method on the stack is in this routine.
            return method.FullName == "System.Threading.Tasks.Task.FinishContinuations";
        }

        private long? GetStateMachineIdFromFrame(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance, CorDebugFrame frame)
        {
            if (frame.ArgumentCount == 0)
            {
                return null;
            }

            // Get the state machine argument, dereferencing it if necessary.
            var smValue = frame.GetArgument(0);
            var machineObject = smValue?.AsReference()?.Dereference()?.AsObject() ?? smValue?.AsObject();
            if (machineObject == null)
            {
                return null;
            }

            return this.GetStateMachineId(reflectionProvider, runtimeInstance, machineObject.Value);
        }

        private long? GetStateMachineId(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance, CorDebugObjectValue stateMachineObject)
        {
            var debuggerIdValue = stateMachineObject.GetFieldValue("<>z__DebuggerId")?.AsGeneric();
            if (debuggerIdValue == null)
            {
                return null;
            }

            byte[] concurrencyIdBytes = debuggerIdValue.Value.GetBinaryValue();
            long concurrencyId = BitConverter.ToInt64(concurrencyIdBytes, 0);
            if (concurrencyId == 0)
            {
                // If this field is non-zero, this state machine already has a concurrency ID.
                // If we see zero, we need to find a concurrency ID to assign to this machine.
                var interopModule = reflectionProvider.GetPostSharpModule();
                if (interopModule == null)
                {
                    return null;
                }

                var interopType = interopModule.FindTypeDef("PostSharp.Extensibility.DebuggerInterop");
                if (interopType == null)
                {
                    return null;
                }

                // Make sure the DebuggerInterop class is loaded in the debuggee.
                runtimeInstance.EnsureDebuggerInteropClassLoaded(this);

                // Now the class is loaded, we can get the .NET class object from this type, and the .NET value object from
                // this class object.
                var interopClass = stateMachineObject.Context.GetCorClassForType(interopType);
                var counterIdValue = interopClass?.GetStaticFieldValue("NextStateMachineId")?.AsGeneric();
                if (counterIdValue == null)
                {
                    return null;
                }

                // Finally, increment the static counter in DebuggerInterop by one and assign its previous value
                // to the original state machine's field.
                byte[] bytes = counterIdValue.Value.GetBinaryValue();
                bytes = BitConverter.GetBytes((concurrencyId = BitConverter.ToInt64(bytes, 0)) + 1);
                byte[] concurrencyIdBytesCopy = BitConverter.GetBytes(concurrencyId);
                counterIdValue.Value.SetBinaryValue(bytes);
                debuggerIdValue.Value.SetBinaryValue(concurrencyIdBytesCopy);
            }

            return concurrencyId;
        }

        private void WalkAsyncStack(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance, CorDebugFrame frame, List<AsyncFrame> asyncFrames)
        {
            if (frame.ArgumentCount == 0)
            {
                return;
            }

            // Get the state machine argument, dereferencing it if necessary.
            var smValue = frame.GetArgument(0);
            var machineObject = smValue?.AsReference()?.Dereference()?.AsObject() ?? smValue?.AsObject();
            if (machineObject == null)
            {
                return;
            }

            var stateMachineFrame = machineObject.Value;
            var walker = new AsyncStackWalker(stateMachineFrame);

            // Walk the state machine stack, capturing a stateMachineId list
            while (walker.MoveToAwaitingStateMachine())
            {
                var stateMachineId = this.GetStateMachineId(reflectionProvider, runtimeInstance, walker.CurrentStateMachine!.Value);

                if (stateMachineId != null)
                {
                    var kickoffMethod = walker.CurrentStateMachine!.Value.GetTypeDef()?.FindMethod("MoveNext");
                    if (kickoffMethod != null)
                    {
                        asyncFrames.Add(new AsyncFrame(stateMachineId.Value, kickoffMethod.AsyncKickOffMethod!, kickoffMethod));
                    }
                }
            }
        }


        public RuntimeThreadState CaptureThreadState(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance)
        {
            var stackFrames = this.CaptureStackFrames(reflectionProvider);
            var asyncStackFrames = this.CaptureAsyncFrames(reflectionProvider, runtimeInstance);

            // If we are unable to find a managed appdomain for this thread, just assume that it has no managed appdomain.
            var corThread = ((DkmClrRuntimeInstanceWrapper)runtimeInstance).DkmClrRuntimeInstance.GetCorThread(this.DkmThread);
            if (corThread != null)
            {
                if (corThread.GetAppDomain(out var corAppDomain) == 0)
                {
                    corAppDomain.GetID(out var id);
                    var dkmAppDomain = ((DkmClrRuntimeInstanceWrapper)runtimeInstance).DkmClrRuntimeInstance.FindAppDomain((int)id);
                    if (dkmAppDomain == null)
                    {
                        return new RuntimeThreadState(null, stackFrames, asyncStackFrames);
                    }
                    else
                    {
                        return new RuntimeThreadState(DkmClrAppDomainWrapper.Get(dkmAppDomain), stackFrames, asyncStackFrames);
                    }
                }
                else
                {
                    return new RuntimeThreadState(null, stackFrames, asyncStackFrames);
                }
            }

            // This happens for some framework threads.
            return new RuntimeThreadState(null, stackFrames, asyncStackFrames);
        }


        private static bool disableAsyncStackWalk;

        /// <summary>
        /// Gets the managed thread id of the current thread, if any.
        /// </summary>
        public int? GetManagedThreadId()
        {
            return DkmExtensions.GetManagedThreadIdSafe(this.DkmThread);
        }



        public IRuntimeStepper? GetActiveStepper()
        {
            return DkmStepperWrapper.Get(this.DkmThread.GetSteppers().LastOrDefault());
        }


        /// <summary>
        /// Gets a data item of the current thread. This data is retained for the lifetime of the current thread.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T? GetDataItem<T>() where T : DkmDataItem
        {
            return ((DkmDataContainer)this.DkmThread).GetDataItem<T>();
        }


        /// <summary>
        /// Sets a data item for the current thread. This data is retained for the lifetime of the current thread.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        public void SetDataItem<T>(T item) where T : DkmDataItem
        {
            ((DkmDataContainer)this.DkmThread).SetDataItem(DkmDataCreationDisposition.CreateNew, item);
        }





        public override string ToString()
        {
            var managedThreadId = this.GetManagedThreadId();
            return $"{managedThreadId}";
        }
    }
}
