/*
 * Value key for a managed instruction location, copied field by field from a
 * DkmClrInstructionAddress. InstrumentedThread keys its per-thread breakpoint table by it, so it
 * holds one InstrumentedBreakpoint per method, IL offset and native offset.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using System;

namespace PostSharp.VisualStudio.Debugging.Server
{
    struct InstructionAddress : IEquatable<InstructionAddress>
    {
        public DkmClrMethodId MethodId;
        public uint ILOffset;
        public uint NativeOffset;

        public InstructionAddress(DkmClrInstructionAddress address)
        {
            this.MethodId = address.MethodId;
            this.ILOffset = address.ILOffset;
            this.NativeOffset = address.NativeOffset;
        }

        public override bool Equals(object obj)
        {
            return obj is InstructionAddress && this.Equals((InstructionAddress)obj);
        }

        /// <summary>
        /// Equal only when method id, IL offset and native offset all match, so the same IL offset
        /// at a different native offset counts as a separate location.
        /// </summary>
        public bool Equals(InstructionAddress other)
        {
            return
                MethodId.Equals(other.MethodId) &&
                ILOffset == other.ILOffset &&
                NativeOffset == other.NativeOffset;
        }
    }
}
