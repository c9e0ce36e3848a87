using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// One managed frame the thread context has seen, kept bottom-to-top in the thread's frame
    /// list. Address is mutable because a frame that stays on the stack moves to new offsets as it
    /// executes.
    /// </summary>
    class InstrumentedFrame
    {
        #region Frame information

        /// <summary>
        /// Frame position including (currently interpreted) IL offset.
        /// </summary>
        public DkmClrInstructionAddress Address { get; set; }

        /// <summary>
        /// Short-cut to advanced address information - method ID for the frame.
        /// </summary>
        public DkmClrMethodId MethodId { get { return Address.MethodId; } }

        /// <summary>
        /// Short-cut to advanced address information - IL offset.
        /// </summary>
        public uint ILOffset { get { return Address.ILOffset; } }
        
        /// <summary>
        /// Short-cut to advanced address information - native offset.
        /// </summary>
        public uint NativeOffset { get { return Address.NativeOffset; } }

        /// <summary>
        /// Frame identification.
        /// </summary>
        public ulong FrameBase { get; private set; }

        /// <summary>
        /// Index of a frame in call stack.
        /// </summary>
        public uint FrameDepth { get; private set; }

        #endregion

        #region Frame state

        /// <summary>
        /// Specifies whether the method on this frame has been already instrumented (enhanced with PostSharp).
        /// </summary>
        public bool Instrumented { get; set; }

        /// <summary>
        /// Specifies if steps on this frame are supposed to be made with aspects bypassed.
        /// </summary>
        public bool StepOverAspects { get; set; }

        /// <summary>
        /// Breakpoints associated with this frame.
        /// </summary>
        public List<InstrumentedBreakpointInstance> AssociatedBreakpoints { get; private set; }

        #endregion

        #region Method meta-data

        /// <summary>
        /// Metadata information attached to related <see cref="MethodId"/>
        /// </summary>
        public MethodData MethodData { get; private set; }

        #endregion

        /// <summary>
        /// Throws for non-CLR frames. Method data is resolved once here and cached per module, so
        /// it is shared by all frames of the same method.
        /// </summary>
        public InstrumentedFrame(DkmStackWalkFrame frame, uint frameDepth)
        {
            var instructionAddress = frame.InstructionAddress as DkmClrInstructionAddress;
            if (instructionAddress == null)
            {
                throw new ArgumentException("Frame is expected to give DkmClrInstructionAddress address.");
            }

            this.Address = instructionAddress;
            this.FrameBase = frame.FrameBase;
            this.FrameDepth = frameDepth;
            this.Instrumented = false;
            this.StepOverAspects = false;
            this.AssociatedBreakpoints = new List<InstrumentedBreakpointInstance>();
            this.MethodData = Server.MethodData.GetMethodData(instructionAddress);
        }

        ~InstrumentedFrame()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes every associated instance, each of which removes itself from its owner
        /// breakpoint. The list itself is not cleared, so a second disposal repeats the removals,
        /// which the owner only logs.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            var associatedBreakpoints = AssociatedBreakpoints;
            foreach (var breakpoint in associatedBreakpoints)
            {
                breakpoint.Dispose();
            }
        }
    }
}
