/*
 * Value key that identifies a stack frame by its frame base, CLR method id and IL offset.
 * InstrumentedThread uses it to index its tracked frames, so when a tracked frame's IL offset
 * changes, its lookup entry must be re-keyed.
 */
using System;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using Microsoft.VisualStudio.Debugger.CallStack;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// Addresses an <see cref="InstrumentedFrame"/>.
    /// </summary>
    struct FrameAddress : IEquatable<FrameAddress>
    {
        public ulong FrameBase;
        public DkmClrMethodId MethodId;
        public uint ILOffset;

        /// <summary>
        /// Builds the key from a live stack-walk frame. It throws ArgumentException when the
        /// instruction address yields no CLR method id, so only managed frames can be turned into
        /// keys.
        /// </summary>
        public FrameAddress(DkmStackWalkFrame stackFrame)
        {
            DkmClrMethodId? methodId = stackFrame.InstructionAddress.GetMethodId();
            if (!methodId.HasValue)
            {
                throw new ArgumentException("MethodId should not be null (instrumenting non-CLR frame).");
            }

            this.FrameBase = stackFrame.FrameBase;
            this.MethodId = methodId.Value;
            this.ILOffset = stackFrame.InstructionAddress.GetILOffset();
        }

        /// <summary>
        /// Builds the key from a tracked frame's current Address. A key made before that Address is
        /// reassigned does not equal one made after it.
        /// </summary>
        public FrameAddress(InstrumentedFrame frame)
        {
            DkmClrMethodId? methodId = frame.Address.GetMethodId();
            if (!methodId.HasValue)
            {
                throw new ArgumentException("MethodId should not be null (instrumenting non-CLR frame).");
            }

            this.FrameBase = frame.FrameBase;
            this.MethodId = methodId.Value;
            this.ILOffset = frame.Address.GetILOffset();            
        }

        public override bool Equals(object obj)
        {
            return obj is FrameAddress && this.Equals((FrameAddress)obj);
        }

        /// <summary>
        /// All three fields must match. Two frames with the same base and method but different IL
        /// offsets are different keys.
        /// </summary>
        public bool Equals(FrameAddress other)
        {
            return
                MethodId.Equals(other.MethodId) &&
                ILOffset == other.ILOffset &&
                FrameBase == other.FrameBase;
        }
    }
}
