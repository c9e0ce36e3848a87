/*
 * Rewrites the debugger's call stack so that frames around aspect-enhanced methods are collapsed
 * or renamed. On the first frame request for a stack context, the whole thread stack is walked
 * once. Each frame is classified as Default, Hide, AspectCode or Rename, and the result is cached
 * on the context, keyed by frame base. Each FilterNextFrame call then looks up its frame in that
 * cache and returns the input, a replacement frame, or nothing. When the FilterCallStack option is
 * off, frames pass through unchanged.
 */
using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Package.Services.Debugger
{
    internal class CallStackFilterDebuggerService : BaseDebuggerService, IDkmCallStackFilter
    {
        /// <summary>
        /// How a frame is shown: Default passes it through, Hide keeps it flagged Hidden,
        /// AspectCode swaps it for a placeholder, and Rename shows it under its source method name.
        /// </summary>
        enum StackFrameTransformation
        {
            Default,
            Hide,
            AspectCode,
            Rename
        }

        /// <summary>
        /// Empty result. Returning it from FilterNextFrame drops the frame from the displayed
        /// stack, and for a null input it adds nothing.
        /// </summary>
        static readonly DkmStackWalkFrame[] hideFrame = new DkmStackWalkFrame[0];


        /// <summary>
        /// Takes the debugger's formatted frame name and replaces each occurrence of MethodName
        /// with SourceMethodName. For example, MethodName "Foo$Impl" and SourceMethodName "Foo"
        /// turn "C.Foo$Impl(int)" into "C.Foo(int)". If either name is null, the formatted name is
        /// returned as is.
        /// </summary>
        static string GetFrameCleanName(DkmStackContext stackContext, DkmStackWalkFrame frame)
        {
            DkmStackFrame formattedStackFrame = frame.Format(stackContext.InspectionSession, stackContext.FormatOptions);

            MethodData methodData = MethodData.GetMethodData((DkmClrInstructionAddress)frame.InstructionAddress);
            if (methodData.SourceMethodName != null && methodData.MethodName != null)
            {
                string sourceMethodName = formattedStackFrame.FrameName.Replace(methodData.MethodName, methodData.SourceMethodName);
                return sourceMethodName;
            }

            return formattedStackFrame.FrameName;
        }

        /// <summary>
        /// Mutable holder for one frame's transformation, because the constructor's post-pass
        /// changes Transformation in place on entries already stored.
        /// </summary>
        [Freezable]
        private class StackFrameFilterData
        {
            public StackFrameTransformation Transformation;

            public StackFrameFilterData( StackFrameTransformation transformation )
            {
                this.Transformation = transformation;
            }
        }

        /// <summary>
        /// Attached to the DkmStackContext as a data item, so the full stack is classified once per
        /// context rather than once per frame.
        /// </summary>
        [Immutable]
        private class StackContextFilterData : DkmDataItem
        {
            /// <summary>
            /// Maps FrameBase to transformation. Only frames whose transformation is not Default
            /// are stored.
            /// </summary>
            [Child( ItemsRelationship = RelationshipKind.Child )]
            private AdvisableDictionary<ulong, StackFrameFilterData> frameData =
                new AdvisableDictionary<ulong, StackFrameFilterData>();

            /// <summary>
            /// Returned for every frame without an entry and shared by all contexts. It is frozen
            /// in the static constructor so that callers cannot change its Transformation.
            /// </summary>
            static readonly StackFrameFilterData defaultFrameData
                = new StackFrameFilterData( StackFrameTransformation.Default );

            static StackContextFilterData()
            {
                ((IFreezable) defaultFrameData).Freeze();
            }

            /// <summary>
            /// Returns the data item already on the context, or builds one from the full stack and
            /// attaches it on first use.
            /// </summary>
            public static StackContextFilterData GetStackContextData( DkmStackContext context,
                                                                      CallStackFilterDebuggerService parent )
            {
                StackContextFilterData data = context.GetDataItem<StackContextFilterData>();

                if ( data == null )
                {
                    data = new StackContextFilterData( context );
                    context.SetDataItem( DkmDataCreationDisposition.CreateNew, data );
                }
                return data;
            }

            /// <summary>
            /// Never returns null: a frame base with no entry maps to the shared Default entry.
            /// </summary>
            public StackFrameFilterData GetFrameData( ulong frameBase )
            {
                StackFrameFilterData data;
                if ( this.frameData.TryGetValue( frameBase, out data ) )
                {
                    return data;
                }
                else
                {
                    return defaultFrameData;
                }
            }

            /// <summary>
            /// Walks from the outermost frame (last index) toward the innermost (index 0). A frame
            /// whose MethodData has a TargetMethodToken opens a region. Inside it, the first
            /// counted frame becomes AspectCode and later ones Hide, until a frame whose own token
            /// equals the target is marked Rename and closes the region. Example with indices 3..0:
            /// frame 3 opens (AspectCode), frame 2 is Hide, frame 1 matches (Rename), frame 0 stays
            /// Default.
            /// </summary>
            protected StackContextFilterData( DkmStackContext context )
            {
                // int.MaxValue requests every frame so that regions can be matched across the full
                // depth.
                var callStack = context.Thread.GetCallStack( int.MaxValue );
                int targetMethodToken = 0;
                int targetMethodIndex = -1;
                int nextMethodToken = 0;

                for ( int frameIndex = callStack.Count - 1; frameIndex >= 0; frameIndex-- )
                {
                    var frame = callStack[frameIndex];

                    var transformation = StackFrameTransformation.Default;

                    if ( frame.InstructionAddress != null )
                    {
                        var clrInstructionAddress = frame.InstructionAddress as DkmClrInstructionAddress;

                        if ( clrInstructionAddress != null )
                        {


                            var methodData = MethodData.GetMethodData( clrInstructionAddress );

                            // A later frame naming a target replaces the open target and its index
                            // but does not reset the counter.
                            if ( methodData.TargetMethodToken != 0 )
                            {
                                targetMethodToken = methodData.TargetMethodToken;
                                targetMethodIndex = frameIndex;
                            }

                            if ( targetMethodToken != 0 )
                            {
                                // Counts the opening frame too, so that frame gets count 1 and
                                // becomes AspectCode unless its own token is the target.
                                nextMethodToken++;

                                // Closing frame: the reset makes following frames Default until
                                // another target appears.
                                if ( clrInstructionAddress.MethodId.Token == targetMethodToken )
                                {
                                    transformation = StackFrameTransformation.Rename;
                                    targetMethodToken = 0;
                                    targetMethodIndex = -1;
                                    nextMethodToken = 0;
                                }
                                else if ( frameIndex != 0 )
                                {
                                    // Reached only for frames other than index 0, so the innermost
                                    // frame stays Default inside an open region.
                                    if ( nextMethodToken == 1 )
                                    {
                                        transformation = StackFrameTransformation.AspectCode;
                                    }
                                    else
                                    {
                                        transformation = StackFrameTransformation.Hide;
                                    }
                                }
                            }
 
                        }
                    }

                    if ( transformation != StackFrameTransformation.Default )
                    {
                        this.frameData.Add( frame.FrameBase, new StackFrameFilterData( transformation ) );
                    }
                }

                // Post-pass for a region that never met its target. Without a match, frames 3, 2,
                // 1 end the loop as AspectCode, Hide, Hide. Afterwards frame 3 is Default, frame 2
                // is AspectCode and frame 1 stays Hide.
                StackFrameFilterData lastFrame;
                if ( targetMethodIndex >= 0 && this.frameData.TryGetValue( callStack[targetMethodIndex].FrameBase, out lastFrame ) )
                {
                    var frame = lastFrame;
                    if ( frame.Transformation == StackFrameTransformation.AspectCode )
                    {
                        // The frame just inside the opener (index - 1) takes over the AspectCode
                        // placeholder. The indexer write runs only when GetFrameData found a
                        // stored Hide entry.
                        if ( this.GetFrameData( callStack[targetMethodIndex - 1].FrameBase ).Transformation == StackFrameTransformation.Hide )
                        {
                            this.frameData[callStack[targetMethodIndex - 1].FrameBase].Transformation =
                                StackFrameTransformation.AspectCode;
                        }
                    }
                    // lastFrame is the stored instance, so this updates the dictionary entry
                    // itself.
                    frame.Transformation = StackFrameTransformation.Default;
                }
            }

        }




        /// <summary>
        /// With filtering on, the null input and frames without an instruction address yield no
        /// frames. Every other frame is rewritten according to its cached classification.
        /// </summary>
        DkmStackWalkFrame[] IDkmCallStackFilter.FilterNextFrame( DkmStackContext stackContext, DkmStackWalkFrame input )
        {
            // The option is read on every call, not once per stack context.
            if ( !DebuggerOptions.FilterCallStack )
            {
                // Don't touch anything.
                if ( input == null )
                {
                    return hideFrame;
                }
                else
                {
                    return new[] {input};
                }
            }

            if ( input != null && input.InstructionAddress != null )
            {
                var contextData = StackContextFilterData.GetStackContextData( stackContext, this );
                var frameData = contextData.GetFrameData( input.FrameBase );


                switch ( frameData.Transformation )
                {
                   
                    // Placeholder with no instruction address, zero size and no registers, marked
                    // non-user code, so only its text is shown.
                    case StackFrameTransformation.AspectCode:
                        return new[]
                        {
                            DkmStackWalkFrame.Create(
                                stackContext.Thread,
                                null,
                                input.FrameBase,
                                0,
                                DkmStackWalkFrameFlags.NonuserCode,
                                "[Aspect Code]",
                                null,
                                null )
                        };

                    // Keeps the original address, size, registers and annotations so the frame
                    // stays usable, and clears the flags. Only the name changes.
                    case StackFrameTransformation.Rename:
                        return new[]
                        {
                            DkmStackWalkFrame.Create(
                                stackContext.Thread,
                                input.InstructionAddress,
                                input.FrameBase,
                                input.FrameSize,
                                DkmStackWalkFrameFlags.None,
                                GetFrameCleanName( stackContext, input ),
                                input.Registers,
                                input.Annotations )
                        };

                    // Keeps the frame intact but flags it Hidden with a fixed label.
                    case StackFrameTransformation.Hide:
                        return new[]
                        {
                            DkmStackWalkFrame.Create(
                                stackContext.Thread,
                                input.InstructionAddress,
                                input.FrameBase,
                                input.FrameSize,
                                DkmStackWalkFrameFlags.Hidden,
                                "[Aspect Code - Hidden]",
                                input.Registers,
                                input.Annotations)
                        };

                    // Default, which covers every frame without a cache entry.
                    default:
                        return new[] { input };
                 }
            }
            else
            {
                // Reached for a null input or a frame with no instruction address.
                return hideFrame;
            }
        }


    }

}
