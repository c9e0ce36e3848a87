/*
 * Rewrites the debugger's call stack so that CLR frames produced by PostSharp aspects are hidden,
 * annotated or renamed. For each frame the debugger passes to FilterNextFrame, the service looks
 * up a table kept on the stack context. That table is built once, on first use, by walking the
 * thread's whole call stack, and maps each frame base to a transformation. Transformations come
 * from each frame's method reflection data: intercepted methods, renamed methods, aspect code and
 * async state-machine methods. FilterNextFrame then returns hidden, annotated or renamed
 * replacement frames according to the debugger options, and GetFrameCleanName strips generated
 * text from displayed names.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal class CallStackFilterDebuggerService : BaseDebuggerService, IDkmCallStackFilter
    {
        /// <summary>
        /// Reflection providers keyed by the pair of runtime instance and process; the concurrent
        /// dictionary allows access from several threads.
        /// </summary>
        private readonly ConcurrentDictionary<ProviderKey, IReflectionProvider> reflectionProviders;

        public CallStackFilterDebuggerService()
        {
            this.reflectionProviders =
                new ConcurrentDictionary<ProviderKey, IReflectionProvider>();
        }

        /// <summary>
        /// Per-frame result: the transformation chosen for one frame base, which the second pass of
        /// the table builder may still change after insertion.
        /// </summary>
        [Freezable]
        [HasOnInstanceConstructed]
        private class StackFrameFilterData
        {
            public StackFrameTransformation Transformation;

            public StackFrameFilterData(StackFrameTransformation transformation)
            {
                this.Transformation = transformation;
            }
        }

        /// <summary>
        /// How a frame is shown: Default leaves it untouched, Hide turns it into one non-user
        /// frame, AspectCode and Intercepted add a labelled frame above a hidden one, and Rename
        /// rewrites the displayed name.
        /// </summary>
        enum StackFrameTransformation
        {
            Default,
            Hide,
            AspectCode,
            Rename,
            Intercepted
        }

        /// <summary>
        /// Transformation table for one stack context, attached to the DkmStackContext as a data
        /// item so every frame of the same stack walk reuses it.
        /// </summary>
        [Immutable]
        [HasOnInstanceConstructed]
        private class StackContextFilterData : DkmDataItem
        {
            /// <summary>
            /// Maps a frame base to its transformation; frames are identified only by their
            /// FrameBase value.
            /// </summary>
            [Child(ItemsRelationship = RelationshipKind.Child)]
            private AdvisableDictionary<ulong, StackFrameFilterData>
                frameData
            { get; set; }

            /// <summary>
            /// Returned for any frame base without an entry; it is frozen because this one shared
            /// instance is handed out to every caller.
            /// </summary>
            private static readonly StackFrameFilterData defaultFrameData;

            static StackContextFilterData()
            {
                defaultFrameData = new StackFrameFilterData(StackFrameTransformation.Default);
                ((IFreezable) defaultFrameData).Freeze();
            }

            /// <summary>
            /// Returns the table cached on the context, or builds it from the full call stack and
            /// stores it with CreateNew on the first call, so the stack walk happens once per
            /// context rather than once per frame.
            /// </summary>
            public static StackContextFilterData GetStackContextData( IReflectionProvider reflectionProvider, DkmStackContext context, CallStackFilterDebuggerService parent )
            {
                StackContextFilterData data = context.GetDataItem<StackContextFilterData>();
                if ( data == null )
                {
                    data = new StackContextFilterData( reflectionProvider, context );
                    context.SetDataItem( DkmDataCreationDisposition.CreateNew, data );
                }

                return data;
            }

            /// <summary>
            /// Falls back to the shared Default entry, so a frame missing from the table (for
            /// example, one that appeared after the table was built) passes through unchanged.
            /// </summary>
            public StackFrameFilterData GetFrameData(ulong frameBase)
            {
                StackFrameFilterData frameData;
                if (this.frameData.TryGetValue(frameBase, out frameData))
                {
                    return frameData;
                }

                return defaultFrameData;
            }

            /// <summary>
            /// Checks run in priority order: a method with a target method counts as Intercepted
            /// even if it also has a source method, and Rename wins over aspect code.
            /// </summary>
            private static StackFrameTransformation GetFrameTransformation(IReflectedMethod methodData)
            {
                if (methodData.TargetMethod != null)
                {
                    return StackFrameTransformation.Intercepted;
                }
                else if (methodData.SourceMethod != null)
                {
                    return StackFrameTransformation.Rename;
                }
                else if (methodData.IsAspectGeneratedCode || methodData.IsAspectMethod)
                {
                    return StackFrameTransformation.AspectCode;
                }
                else
                {
                    return StackFrameTransformation.Default;
                }
            }

            /// <summary>
            /// Classifies every frame in two passes: first from the end of the stack array toward
            /// index 0, carrying async and aspect-code state from frame to frame, then forward from
            /// index 0 to adjust the leading frames.
            /// </summary>
            protected StackContextFilterData( IReflectionProvider reflectionProvider, DkmStackContext context )
            {
                this.frameData = new AdvisableDictionary<ulong, StackFrameFilterData>();

                // Int32.MaxValue requests the whole stack, since hiding and collapsing decisions
                // depend on neighbouring frames.
                DkmStackWalkFrame[] stackFrames = context.Thread.GetCallStack(Int32.MaxValue);

                // Set when the frame at index 0 gets a transformation other than Default or
                // Rename, which triggers the second pass.
                bool hasOutsideFrame = false;

                // True between an async kick-off frame and the next MoveNext frame; every frame in
                // that span is hidden, the kick-off frame included.
                bool isAsync = false;
                // Transformation of the last frame processed that was not hidden by the async
                // rule; used to collapse runs of aspect code.
                StackFrameTransformation nextTransformation = StackFrameTransformation.Default;
                for (int index = stackFrames.Length - 1; index >= 0; index--)
                {
                    DkmStackWalkFrame stackFrame = stackFrames[index];
                    StackFrameTransformation stackFrameTransformation = StackFrameTransformation.Default;

                    // Non-CLR frames get no entry, so GetFrameData returns Default for them.
                    if (!(stackFrame.InstructionAddress is DkmClrInstructionAddress clrFrame))
                    {
                        continue;
                    }

                    IReflectedMethod methodData = reflectionProvider.GetModule( DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance))?.GetMethodDef(clrFrame.MethodId.Token );
                    if ( methodData != null )
                    {
                        if (methodData.IsAsyncKickOffMethod)
                        {
                            isAsync = true;
                        }

                        if (isAsync && !methodData.IsAsyncMoveNextMethod)
                        {
                            stackFrameTransformation = StackFrameTransformation.Hide;
                        }
                        else
                        {
                            // A MoveNext frame ends the async span and is classified by its
                            // kick-off method, so the state-machine frame is shown as the method
                            // the user wrote.
                            if (methodData.IsAsyncMoveNextMethod)
                            {
                                isAsync = false;
                                stackFrameTransformation = GetFrameTransformation(methodData.AsyncKickOffMethod);
                            }
                            else
                            {
                                stackFrameTransformation = GetFrameTransformation(methodData);
                            }

                            // Only the first frame in a run of aspect code keeps AspectCode; for
                            // frames at indexes 5, 4 and 3 that are all aspect code, 5 stays
                            // AspectCode, 4 becomes Hide, and 3 sees Hide and becomes Hide too.
                            if (stackFrameTransformation == StackFrameTransformation.AspectCode)
                            {
                                if (nextTransformation == StackFrameTransformation.AspectCode || nextTransformation == StackFrameTransformation.Hide)
                                {
                                    stackFrameTransformation = StackFrameTransformation.Hide;
                                }
                            }

                            nextTransformation = stackFrameTransformation;
                        }
                    }

                    // Frames with the same frame base overwrite each other, so the frame nearer
                    // index 0 decides the entry.
                    if (this.frameData.ContainsKey(stackFrame.FrameBase))
                    {
                        this.frameData.Remove(stackFrame.FrameBase);
                    }

                    this.frameData.Add(stackFrame.FrameBase,
                        new StackFrameFilterData(stackFrameTransformation));

                    // Index 0 is the last frame visited here.
                    if (index == 0 && stackFrameTransformation != StackFrameTransformation.Default &&
                        stackFrameTransformation != StackFrameTransformation.Rename)
                    {
                        hasOutsideFrame = true;
                    }
                }

                // Second pass: walks from index 0 through the leading Hide frames and stops at the
                // first CLR frame whose first-pass transformation was not Hide, after processing
                // that frame.
                if (hasOutsideFrame)
                {
                    bool hasAspectCode = false;

                    for (int index = 0; index < stackFrames.Length; index++)
                    {
                        DkmStackWalkFrame stackFrame = stackFrames[index];

                        if (!(stackFrame.InstructionAddress is DkmClrInstructionAddress clrFrame))
                        {
                            continue;
                        }

                        // The entry is modified in place. The break test below uses the first-pass
                        // value held in transformation, not the updated entry.
                        StackFrameFilterData entry = this.frameData[stackFrame.FrameBase];
                        StackFrameTransformation transformation = entry.Transformation;

                        if (transformation == StackFrameTransformation.Hide || transformation == StackFrameTransformation.AspectCode)
                        {
                            IReflectedMethod methodData = reflectionProvider.GetModule(DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance))?.GetMethodDef(clrFrame.MethodId.Token);

                            // In a leading run of aspect-generated frames, the first one is shown
                            // as AspectCode and the rest are hidden; a frame that is not
                            // aspect-generated restarts the run, and an aspect method there is
                            // shown by name as Rename.
                            if (methodData.IsAspectGeneratedCode)
                            {
                                if (!hasAspectCode)
                                {
                                    hasAspectCode = true;
                                    entry.Transformation = StackFrameTransformation.AspectCode;

                                }
                                else
                                {
                                    entry.Transformation = StackFrameTransformation.Hide;
                                }
                            }
                            else
                            {
                                hasAspectCode = false;
                                if (methodData.IsAspectMethod)
                                {
                                    entry.Transformation = StackFrameTransformation.Rename;
                                }
                            }
                        }

                        if (transformation != StackFrameTransformation.Hide)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Value key pairing a runtime instance with a process; equality and hash use both
        /// references.
        /// </summary>
        private struct ProviderKey : IEquatable<ProviderKey>
        {
            public IRuntimeInstance RuntimeInstance { get; }

            public IRuntimeProcess Process { get; }

            public ProviderKey(IRuntimeInstance runtimeInstance, IRuntimeProcess process)
            {
                this.RuntimeInstance = runtimeInstance;
                this.Process = process;
            }

            public bool Equals(ProviderKey other)
            {
                return Equals(this.RuntimeInstance, other.RuntimeInstance) && Equals(this.Process, other.Process);
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                return obj is ProviderKey && this.Equals((ProviderKey) obj);
            }

            public override int GetHashCode()
            {
                return HashHelper.Combine(this.RuntimeInstance, this.Process);
            }
        }

        private static readonly DkmStackWalkFrame[] hideFrame = new DkmStackWalkFrame[0];

        /// <summary>
        /// Removes a " Line " marker followed by one of the six listed numbers from a formatted
        /// frame name.
        /// </summary>
        private static readonly Regex defaultRegex = new Regex(" Line 1670756[012345]", RegexOptions.Compiled);
        /// <summary>
        /// Does the same as defaultRegex and also removes a ConstructorDepth __depth parameter,
        /// optionally namespace-qualified, together with its preceding ", " or "(". For example,
        /// "M(int x, ConstructorDepth __depth)" becomes "M(int x)".
        /// </summary>
        private static readonly Regex filterHideRegex = new Regex(" Line 1670756[012345]|(, |\\()(PostSharp\\.Aspects\\.)?ConstructorDepth __depth", RegexOptions.Compiled);

        /// <summary>
        /// Builds the display text of a formatted frame; returns null for non-CLR frames, otherwise
        /// the frame name after the replacements below.
        /// </summary>
        private string GetFrameCleanName(DkmStackFrame formattedFrame, bool filterCallStack, bool hideAspectCode)
        {
            if (!(((DkmStackWalkFrame)formattedFrame).InstructionAddress is DkmClrInstructionAddress clrFrame))
            {
                return null;
            }

            string result = formattedFrame.FrameName;

            if (filterCallStack)
            {
                var reflectionProvider =
                    DebuggerExtension.GetReflectionProvider(DkmClrRuntimeInstanceWrapper.Get(clrFrame.RuntimeInstance));

                var method = DkmClrModuleInstanceWrapper.Get(clrFrame.ModuleInstance);

                var methodReflectionData = reflectionProvider.GetModule(method)?.GetMethodDef(clrFrame.MethodId.Token);

                var sourceMethodData = methodReflectionData?.SourceMethod;

                // Plain text replacement: if the method is named A and its source method B, every
                // occurrence of A in the formatted text, including in the type or parameters,
                // becomes B.
                if (sourceMethodData != null && sourceMethodData.Name != null && methodReflectionData.Name != null)
                {
                    result = result.Replace(methodReflectionData.Name, sourceMethodData.Name);
                }

                // Only with hideAspectCode set is the __depth parameter also stripped; the line
                // marker is stripped in every CLR case.
                if ( hideAspectCode )
                {
                    result = filterHideRegex.Replace(result, "");
                }
                else
                {
                    result = defaultRegex.Replace(result, "");

                }
            }
            else
            {
                result = defaultRegex.Replace(result, "");
            }

            return result;
        }

        /// <summary>
        /// Called by the debugger for each frame of a stack walk; returns the frames that replace
        /// input in the displayed stack.
        /// </summary>
        DkmStackWalkFrame[] IDkmCallStackFilter.FilterNextFrame(DkmStackContext stackContext, DkmStackWalkFrame input)
        {
            try
            {
                // Filter null frames to accelerate bulk operations.
                if (input == null)
                {
                    return null;
                }

                // With extensions disabled, the frame skips all processing and is returned
                // unchanged at the end.
                if (!DebuggerOptions.DebuggerExtensionsDisabled)
                {
                    try
                    {
                        // Sets the trace context for this frame; the finally block clears it on
                        // every exit path.
                        DebuggerTrace.SetContext(input.RuntimeInstance, input.Thread);

                        if (!(input.InstructionAddress is DkmClrInstructionAddress clrFrame))
                        {
                            return new[] {input};
                        }

                        var stackFrameFilterData = StackContextFilterData.GetStackContextData(
                                DebuggerExtension.GetReflectionProvider(DkmClrRuntimeInstanceWrapper.Get(clrFrame.RuntimeInstance)),
                                stackContext, this)
                            .GetFrameData(input.FrameBase);

                        // With call-stack filtering on, each transformation yields its own
                        // replacement shape; Default, and a Rename whose formatting fails, fall
                        // out of the switch and return input unchanged.
                        if (DebuggerOptions.FilterCallStack)
                        {
                            switch (stackFrameFilterData.Transformation)
                            {
                                case StackFrameTransformation.AspectCode:
                                    // Two frames: a labelled frame with no instruction address and
                                    // zero size, followed by the real frame kept with its
                                    // registers but marked non-user code.
                                    return new[]
                                    {
                                        DkmStackWalkFrame.Create(input.Thread, null, input.FrameBase, 0,
                                            (DkmStackWalkFrameFlags) 0x4000, "[Aspect Code]", null, null),
                                        DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress, input.FrameBase, input.FrameSize,
                                            DkmStackWalkFrameFlags.NonuserCode, "[Aspect Code - Hidden]", input.Registers, input.Annotations)
                                    };

                                case StackFrameTransformation.Rename:
                                    // FormatSafe can return null; the break then leaves the
                                    // original frame in place.
                                    DkmStackFrame formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);

                                    if (formattedFrame != null)
                                    {
                                        var text = this.GetFrameCleanName(formattedFrame, DebuggerOptions.FilterCallStack, DebuggerOptions.StepOverAspects);

                                        return
                                            new[]
                                            {
                                                DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress,
                                                    input.FrameBase, input.FrameSize,
                                                    DkmStackWalkFrameFlags.None, text, input.Registers, input.Annotations),
                                            };
                                    }
                                    break;

                                case StackFrameTransformation.Hide:
                                    return
                                        new[]
                                        {
                                            DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress, input.FrameBase, input.FrameSize,
                                                DkmStackWalkFrameFlags.NonuserCode, "[Aspect Code - Hidden]", input.Registers, input.Annotations),
                                        };

                                case StackFrameTransformation.Intercepted:

                                    string text2;

                                    // If formatting fails, the label is shown without a method
                                    // name.
                                    var formattedFrame2 = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                                    if (formattedFrame2 != null)
                                    {
                                        var text = this.GetFrameCleanName(formattedFrame2, DebuggerOptions.FilterCallStack, DebuggerOptions.StepOverAspects);

                                        text2 = $"[Intercepted] {text}";
                                    }
                                    else
                                    {
                                        text2 = "[Intercepted]";
                                    }

                                    return
                                        new[]
                                        {
                                            DkmStackWalkFrame.Create(input.Thread, null, input.FrameBase, 0, (DkmStackWalkFrameFlags) 0x4000,
                                                text2, null, null),
                                            DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress, input.FrameBase, input.FrameSize,
                                                DkmStackWalkFrameFlags.NonuserCode, "[Intercepted - Hidden]", input.Registers, input.Annotations)
                                        };
                            }
                        }
                        else if (stackFrameFilterData.Transformation != StackFrameTransformation.Default)
                        {
                            // With filtering off, any non-Default frame is still renamed, but
                            // because FilterCallStack is false here, GetFrameCleanName only strips
                            // the line marker.
                            DkmStackFrame formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);

                            if (formattedFrame != null)
                            {
                                var text = this.GetFrameCleanName(formattedFrame, DebuggerOptions.FilterCallStack, DebuggerOptions.StepOverAspects);

                                return
                                    new[]
                                    {
                                        DkmStackWalkFrame.Create(input.Thread, input.InstructionAddress,
                                            input.FrameBase, input.FrameSize,
                                            DkmStackWalkFrameFlags.None, text, input.Registers, input.Annotations),
                                    };
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and reported but not rethrown, so the frame
                        // falls through to be returned unchanged.
                        DebuggerTrace.Current?.Error($"Exception while filtering stack trace: {e}.");

                        ExceptionHandler.OnException(e);
                    }
                    finally
                    {
                        DebuggerTrace.SetContext(null, null);
                    }
                }

                return new[] {input};
            }
            catch ( Exception e )
            {
                // Reports failures outside the inner handler, such as reading the options, and
                // rethrows them to the debugger.
                ExceptionHandler.OnException( e );
                throw;
            }
        }
    }
}
