/*
 * Rewrites the CLR frames that the Visual Studio debugger walks so that PostSharp aspect plumbing
 * shows up as "[Aspect Code]" or "[Intercepted]" placeholders, hidden frames, or frames renamed to
 * their source method. The debugger calls FilterNextFrame once per frame. On the first call for a
 * stack context, StackContextFilterData walks the whole thread call stack once, classifies every
 * frame by its frame base, and caches the result on the context. Later calls only look up that
 * cached classification. The frame is then passed through, renamed, hidden, or given a fake frame
 * in front of it, depending on the debugger options. GetFrameCleanName builds the display text
 * that rename and intercept frames use.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [SafeAsyncInitializedObject]
    internal partial class CallStackFilterDebuggerService : BaseDebuggerService, IDkmCallStackFilter
    {
        private static readonly DkmStackWalkFrame[] hideFrame = new DkmStackWalkFrame[0];

        /// <summary>
        /// Matches text that is removed from every displayed frame name, whatever the filter
        /// options are.
        /// </summary>
        private static readonly Regex defaultRegex = new Regex(
            " Line 1670756[012345]",
            RegexOptions.Compiled );

        /// <summary>
        /// Extends defaultRegex so that it also strips an injected ConstructorDepth __depth
        /// parameter, together with the separator before it. It is used only when both call-stack
        /// filtering and step-over-aspects are on.
        /// </summary>
        private static readonly Regex filterHideRegex = new Regex(
            " Line 1670756[012345]|(, |\\()(PostSharp\\.Aspects\\.)?ConstructorDepth __depth",
            RegexOptions.Compiled );

        private readonly ConcurrentDictionary<ProviderKey, IReflectionProvider> reflectionProviders;

        /// <summary>
        /// Decides how FilterNextFrame presents one frame. Default passes the frame through
        /// unchanged. Hide keeps the frame but flags it hidden. AspectCode adds a fake "[Aspect
        /// Code]" frame and hides the real one. Rename reformats the name. Intercepted adds a
        /// "[Intercepted] name" frame and hides the real one.
        /// </summary>
        private enum StackFrameTransformation
        {
            Default = 0,
            Hide,
            AspectCode,
            Rename,
            Intercepted,
        }

        // This must be immutable.
        [Freezable]
        private partial class StackFrameFilterData
        {
            /// <summary>
            /// The first classification pass writes this value. The filter-mode pass can still
            /// overwrite it before the data is read by FilterNextFrame.
            /// </summary>
            public StackFrameTransformation Transformation;

            public StackFrameFilterData(StackFrameTransformation transformation)
            {
                this.Transformation = transformation;
            }
        }

        // This must be immutable.
        [Immutable]
        private class StackContextFilterData : DkmDataItem
        {
            /// <summary>
            /// Returned for any frame base that was never recorded, such as non-CLR frames or
            /// methods without reflection data. It is frozen in the static constructor so that no
            /// caller can change the shared instance.
            /// </summary>
            private static readonly StackFrameFilterData defaultFrameData = new StackFrameFilterData( StackFrameTransformation.Default );


            static StackContextFilterData()
            {
                ((IFreezable) (object) defaultFrameData).Freeze();
            }

            // Keys are frame base.
            [Child( ItemsRelationship = RelationshipKind.Child )]
            private AdvisableDictionary<ulong, StackFrameFilterData> frameData { get; set; } = new AdvisableDictionary<ulong, StackFrameFilterData>();

            /// <summary>
            /// Makes two passes over the call stack. The first pass runs from the outermost caller
            /// (the last index) to the top frame (index 0), so each frame can be compared with the
            /// caller just above it. The second pass runs only when the top frame is not Default or
            /// Rename. It then walks down from the top through the run of hidden frames and
            /// reclassifies them.
            /// </summary>
            public StackContextFilterData( IReflectionProvider reflectionProvider, DkmStackContext context )
            {
                // Index 0 is the frame being executed, and higher indices are its callers.
                var frames = context.Thread.GetCallStack( int.MaxValue );

                var hideFrames = false;
                // Set when an async kick-off method that has an interception target is seen. Every
                // callee below it is then hidden until the matching state-machine MoveNext frame
                // is reached.
                var isAsyncKickOff = false;

                // Despite its name, this holds the transformation of the last classified caller,
                // meaning the frame one step outward from the current one.
                var nextFrameTransformation = StackFrameTransformation.Default;

                for ( var i = frames.Length - 1; i >= 0; i-- )
                {
                    var frame = frames[i];

                    var transformation = StackFrameTransformation.Default;

                    if ( frame.InstructionAddress is DkmClrInstructionAddress instructionAddress )
                    {
                        var runtimeModuleInstance = instructionAddress.ModuleInstance.Get();
                        var methodDef = reflectionProvider.GetModule( runtimeModuleInstance )?
                            .GetMethodDef( instructionAddress.MethodId.Token );

                        // Frames without reflection data get no entry, so GetFrameData later
                        // returns the shared Default data for them.
                        if ( methodDef == null )
                        {
                            // We don't have an assembly.
                            continue;
                        }

                        if ( methodDef.IsAsyncKickOffMethod && methodDef.TargetMethod != null )
                        {
                            isAsyncKickOff = true;
                        }

                        // For example, a chain of kick-off, builder frames, and then MoveNext
                        // hides the builder frames. MoveNext clears the flag and takes its
                        // classification from the kick-off method, so the async method appears
                        // under its user-facing identity.
                        if ( isAsyncKickOff && !methodDef.IsAsyncMoveNextMethod )
                        {
                            transformation = StackFrameTransformation.Hide;
                        }
                        else
                        {
                            if ( methodDef.IsAsyncMoveNextMethod )
                            {
                                isAsyncKickOff = false;
                                transformation = GetFrameTransformation( methodDef.AsyncKickOffMethod );
                            }
                            else
                            {
                                transformation = GetFrameTransformation( methodDef );
                            }

                            // Only the outermost frame of a run of consecutive aspect frames stays
                            // AspectCode. For example, a caller chain of user, aspect, aspect,
                            // user gives Default, AspectCode, Hide, Default. Frames hidden through
                            // the async branch do not update nextFrameTransformation.
                            if ( transformation == StackFrameTransformation.AspectCode )
                            {
                                // Aspect code calling into user or other aspect code.
                                // If the previous parent is an aspect code itself, we craft a fake "[Aspect Code]" frame.
                                // The same behavior if we walk from user code to another user code.
                                // Otherwise we bubble the top of the aspect code and we hide the lower frames.
                                if ( nextFrameTransformation == StackFrameTransformation.AspectCode ||
                                     nextFrameTransformation == StackFrameTransformation.Hide )
                                {
                                    transformation = StackFrameTransformation.Hide;
                                }
                            }

                            nextFrameTransformation = transformation;
                        }
                    }

                    // Two frames can share a frame base. Removing the old entry before adding the
                    // new one avoids a duplicate-key failure and lets the frame closer to the top
                    // win.
                    if ( this.frameData.ContainsKey( frame.FrameBase ) )
                    {
                        this.frameData.Remove( frame.FrameBase );
                    }

                    this.frameData.Add( frame.FrameBase, new StackFrameFilterData( transformation ) );

                    // Only the top frame determines if we should be in filter mode or not.
                    if ( i == 0 && transformation != StackFrameTransformation.Default &&
                         transformation != StackFrameTransformation.Rename )
                    {
                        hideFrames = true;
                    }
                }

                // If we are in filter mode, hide everything that needs to be hidden,
                // only preserve the "[Aspect Code]" fake frames.
                if ( hideFrames )
                {
                    // Makes sure only the first aspect-generated frame in an uninterrupted run
                    // becomes the visible "[Aspect Code]" placeholder.
                    var aspectCodeFrameCreated = false;

                    // Frames are reached from the top downward. The loop stops after the first CLR
                    // frame whose first-pass value was not Hide, so only the hidden run at the top
                    // of the stack, plus that frame, is reclassified.
                    for ( var i = 0; i < frames.Length; i++ )
                    {
                        var frame = frames[i];

                        if ( !( frame.InstructionAddress is DkmClrInstructionAddress instructionAddress ) )
                        {
                            continue;
                        }

                        // This changes the stored entry in place, so FilterNextFrame sees the new
                        // classification. A Hide or AspectCode value always comes from a stored
                        // entry and never from the shared default.
                        var frameData = this.GetFrameData( frame.FrameBase );
                        var transformation = frameData.Transformation;

                        if ( transformation == StackFrameTransformation.Hide ||
                             transformation == StackFrameTransformation.AspectCode )
                        {
                            var runtimeModuleInstance = instructionAddress.ModuleInstance.Get();
                            var methodDef = reflectionProvider.GetModule(
                                    runtimeModuleInstance )?.GetMethodDef(
                                    instructionAddress.MethodId.Token );

                            if ( methodDef == null )
                            {
                                continue;
                            }

                            if ( methodDef.IsAspectGeneratedCode )
                            {
                                if ( !aspectCodeFrameCreated )
                                {
                                    aspectCodeFrameCreated = true;
                                    frameData.Transformation = StackFrameTransformation.AspectCode;
                                }
                                else
                                {
                                    frameData.Transformation = StackFrameTransformation.Hide;
                                }
                            }
                            else
                            {
                                // A non-generated frame ends the run, so the next aspect-generated
                                // frame gets its own placeholder. Aspect methods are renamed
                                // instead of hidden, and other frames keep their value.
                                aspectCodeFrameCreated = false;

                                if ( methodDef.IsAspectMethod )
                                {
                                    frameData.Transformation = StackFrameTransformation.Rename;
                                }
                            }
                        }

                        if ( transformation != StackFrameTransformation.Hide )
                        {
                            break;
                        }
                    }
                }
            }


            /// <summary>
            /// Builds the classification only once per stack context. Later frames in the same walk
            /// reuse the item stored on the context, which keeps the whole-stack walk from running
            /// for every frame.
            /// </summary>
            public static StackContextFilterData GetStackContextData(
                IReflectionProvider reflectionProvider,
                DkmStackContext context )
            {
                var data = context.GetDataItem<StackContextFilterData>();

                if ( data == null )
                {
                    data = new StackContextFilterData( reflectionProvider, context );
                    context.SetDataItem( DkmDataCreationDisposition.CreateNew, data );
                }

                return data;
            }

            /// <summary>
            /// Unknown frame bases give the frozen default, which means Default, so the caller does
            /// not need to handle null.
            /// </summary>
            public StackFrameFilterData GetFrameData( ulong frameBase )
            {
                StackFrameFilterData result;

                if ( this.frameData.TryGetValue( frameBase, out result ) )
                {
                    return result;
                }

                return defaultFrameData;
            }

            /// <summary>
            /// Checks are made in priority order. For example, a method with both a TargetMethod
            /// and a SourceMethod is classified as Intercepted and is not renamed.
            /// </summary>
            private static StackFrameTransformation GetFrameTransformation( IReflectedMethod methodData )
            {
                if ( methodData.TargetMethod != null )
                {
                    return StackFrameTransformation.Intercepted;
                }

                if ( methodData.SourceMethod != null )
                {
                    return StackFrameTransformation.Rename;
                }

                if ( methodData.IsAspectGeneratedCode || methodData.IsAspectMethod )
                {
                    return StackFrameTransformation.AspectCode;
                }

                return StackFrameTransformation.Default;
            }
        }

        /// <summary>
        /// A value key built from a runtime instance and a process. Both are compared with
        /// object.Equals, and the hash is combined from the same two values so that it matches the
        /// equality.
        /// </summary>
        private struct ProviderKey : IEquatable<ProviderKey>
        {
            public IRuntimeInstance RuntimeInstance { get; }
            public IRuntimeProcess Process { get; }

            public ProviderKey( IRuntimeInstance runtimeInstance, IRuntimeProcess process )
            {
                this.RuntimeInstance = runtimeInstance;
                this.Process = process;
            }

            public bool Equals( ProviderKey other )
            {
                return object.Equals( this.RuntimeInstance, other.RuntimeInstance ) &&
                       object.Equals( this.Process, other.Process );
            }

            public override bool Equals( object obj )
            {
                return obj != null && ( obj is ProviderKey && this.Equals( (ProviderKey) obj ) );
            }

            public override int GetHashCode()
            {
                return VisualStudio.Common.Utils.HashCodeHelper.Combine( this.RuntimeInstance, this.Process );
            }
        }

        /// <summary>
        /// Returns null for non-CLR frames. When filtering, every occurrence of the compiled method
        /// name in the formatted text is replaced by the source method name. For example, with the
        /// names "Foo_Impl" and "Foo", the text "C.Foo_Impl(int x)" becomes "C.Foo(int x)". The
        /// matching regex is then removed.
        /// </summary>
        private static string GetFrameCleanName(
            DkmStackFrame formattedFrame,
            bool filterCallStack,
            bool hideAspectCode)
        {
            var instructionAddress =
                formattedFrame.InstructionAddress as DkmClrInstructionAddress;

            if (instructionAddress == null)
            {
                return null;
            }

            string frameName = formattedFrame.FrameName;

            if (filterCallStack)
            {
                var reflectionProvider = instructionAddress.RuntimeInstance.Get().GetReflectionProvider();

                var runtimeModuleInstance = instructionAddress.ModuleInstance.Get();
                var methodDef = reflectionProvider.GetModule(runtimeModuleInstance)?.GetMethodDef(instructionAddress.MethodId.Token);
                var sourceMethodRef = methodDef?.SourceMethod;

                // The replacement happens only when the method has a source method and both names
                // are known. Otherwise the formatted text is kept as it is, apart from the regex
                // cleanup.
                if (sourceMethodRef != null && sourceMethodRef.Name != null && methodDef.Name != null)
                {
                    frameName = frameName.Replace(methodDef.Name, sourceMethodRef.Name);
                }

                if (hideAspectCode)
                {
                    frameName = filterHideRegex.Replace(frameName, "");
                }
                else
                {
                    frameName = defaultRegex.Replace(frameName, "");
                }
            }
            else
            {
                frameName = defaultRegex.Replace(frameName, "");
            }

            return frameName;
        }

        /// <summary>
        /// Called once per frame walked. Every path returns at least one frame except the
        /// end-of-stack call, where input is null and nothing is added.
        /// </summary>
        DkmStackWalkFrame[] IDkmCallStackFilter.FilterNextFrame( DkmStackContext stackContext, DkmStackWalkFrame input )
        {
            if ( input == null )
            {
                return null;
            }

            // When the service is not initialized or the extensions are turned off, frames pass
            // through without any reflection work.
            if ( !this.IsInitialized || DebuggerOptions.DebuggerExtensionsDisabled )
            {
                return new[] { input };
            }

            try
            {
                // Tags trace output with this runtime and thread. The finally block clears it on
                // every exit path, including early returns and exceptions.
                DebuggerTrace.SetContext( input.RuntimeInstance, input.Thread );

                var instructionAddress = input.InstructionAddress as DkmClrInstructionAddress;

                if ( instructionAddress == null )
                {
                    DebuggerTrace.Current?.Info( "Non-CLR frame." );
                    return new[] { input };
                }

                var reflectionProvider = instructionAddress.RuntimeInstance.Get().GetReflectionProvider();

                var runtimeModuleInstance = instructionAddress.ModuleInstance.Get();
                // The GetStackContextData call below classifies the whole stack on the first frame
                // of a context, so its cost falls on that first call.
                var methodDef = reflectionProvider.GetModule(runtimeModuleInstance).GetMethodDef(
                    instructionAddress.MethodId.Token );

                DebuggerTrace.Current?.Info(
                    $"Filtering frame: {input.FrameBase}:{methodDef}." );

                var stackData =
                    StackContextFilterData.GetStackContextData( reflectionProvider, stackContext ).GetFrameData(
                        input.FrameBase );

                var hideAspects = DebuggerOptions.StepOverAspects;

                // Without call-stack filtering, no frame is hidden and no frame is added.
                // Non-Default frames only get their display name cleaned with defaultRegex, and
                // GetFrameCleanName is passed false here.
                if (!DebuggerOptions.FilterCallStack)
                {
                    if (stackData.Transformation != StackFrameTransformation.Default)
                    {
                        var formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                        if (formattedFrame != null)
                        {
                            var frameName = GetFrameCleanName(formattedFrame, DebuggerOptions.FilterCallStack, hideAspects);
                            DebuggerTrace.Current?.Info($"    Changing frame description to: {frameName}.");
                            return new[]
                            {
                                DkmStackFrame.Create(
                                input,
                                stackContext.FormatOptions,
                                formattedFrame.CompilerId,
                                frameName,
                                formattedFrame.ReturnType,
                                formattedFrame.SourcePosition ) };
                        }
                    }
                    return new[] { input };
                }

                switch (stackData.Transformation)
                {
                    case StackFrameTransformation.AspectCode:
                    {
                        DebuggerTrace.Current?.Info( "    Adding fake frame: [Aspect Code]." );
                        DebuggerTrace.Current?.Info( "    Changing frame description to: [Aspect Code - Hidden]." );
                        // The fake frame has no instruction address, size 0 and non-user code, so
                        // it shows only as a label. The real frame follows it with the hidden
                        // flag, so the stack still contains the same addresses and registers.
                        return new[]
                        {
                            DkmStackWalkFrame.Create(
                                input.Thread,
                                null,
                                input.FrameBase,
                                0,
                                DkmStackWalkFrameFlags.NonuserCode,
                                "[Aspect Code]",
                                null,
                                null ),
                            DkmStackWalkFrame.Create(
                                input.Thread,
                                input.InstructionAddress,
                                input.FrameBase,
                                input.FrameSize,
                                DkmStackWalkFrameFlags.Hidden,
                                "[Aspect Code - Hidden]",
                                input.Registers,
                                input.Annotations )
                        };
                    }

                    case StackFrameTransformation.Rename:
                    {
                        // If formatting fails, the code falls through to the break and the frame
                        // is returned unchanged.
                        var formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                        if (formattedFrame != null)
                        { 
                            var frameName = GetFrameCleanName(formattedFrame, DebuggerOptions.FilterCallStack, hideAspects);

                            DebuggerTrace.Current?.Info(
                                $"    Changing frame description to: {frameName}." );

                            return new[]
                            {
                                DkmStackFrame.Create(
                                    input,
                                    stackContext.FormatOptions,
                                    formattedFrame.CompilerId,
                                    frameName,
                                    formattedFrame.ReturnType,
                                    formattedFrame.SourcePosition )
                            };
                        }
                    }
                        break;

                    case StackFrameTransformation.Hide:
                    {
                        DebuggerTrace.Current?.Info( "    Changing frame description to: [Aspect Code - Hidden]." );
                        return new[]
                        {
                            DkmStackWalkFrame.Create(
                                input.Thread,
                                input.InstructionAddress,
                                input.FrameBase,
                                input.FrameSize,
                                DkmStackWalkFrameFlags.Hidden,
                                "[Aspect Code - Hidden]",
                                input.Registers,
                                input.Annotations )
                        };
                    }

                    case StackFrameTransformation.Intercepted:
                    {
                        // When formatting fails, the fake frame is still added, but with the bare
                        // "[Intercepted]" label.
                        var formattedFrame = input.FormatSafe(stackContext.InspectionSession, stackContext.FormatOptions);
                        string hideName;
                        if (formattedFrame != null)
                        {
                            var frameName = GetFrameCleanName(formattedFrame, DebuggerOptions.FilterCallStack, hideAspects);

                            hideName =  "[Intercepted] " + frameName;
                        }
                        else {
                            hideName= "[Intercepted]";
                        }

                        DebuggerTrace.Current?.Info($"    Adding fake frame: {hideName}.");
                        DebuggerTrace.Current?.Info(
                                $"    Changing frame description to: [Intercepted - Hidden]." );
                               
                            // Same two-frame shape as AspectCode: a label-only non-user frame,
                            // followed by the original frame marked hidden.
                            return new[]
                            {
                                DkmStackWalkFrame.Create(
                                    input.Thread,
                                    null,
                                    input.FrameBase,
                                    0,
                                    DkmStackWalkFrameFlags.NonuserCode,
                                    hideName,
                                    null,
                                    null ),
                                DkmStackWalkFrame.Create(
                                    input.Thread,
                                    input.InstructionAddress,
                                    input.FrameBase,
                                    input.FrameSize,
                                    DkmStackWalkFrameFlags.Hidden,
                                    "[Intercepted - Hidden]",
                                    input.Registers,
                                    input.Annotations )
                            };
                    }
                }

                // Reached for Default frames and for a Rename that could not be formatted.
                DebuggerTrace.Current?.Info( "    No change." );
            }
            catch (Exception exception) when (!ExceptionHandler.IsCancellationException(exception))
            {
                DebuggerTrace.Current?.Error($"    Exception while filtering stack trace: {exception}.");
                ExceptionHandler.OnException(exception);
            }
            finally
            {
                DebuggerTrace.SetContext( null, null );
            }

            return new[] { input };
        }
    }
}
