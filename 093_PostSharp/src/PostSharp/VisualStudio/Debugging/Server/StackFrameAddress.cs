/*
 * Identifies one stack frame of an async call chain by its frame base, CLR method id and IL
 * offset, as a value that can serve as a dictionary or set key.
 */
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Symbols;
using PostSharp.VisualStudio.Debugging.Common.Stack;
using System;

namespace PostSharp.VisualStudio.Debugging.Server;

internal readonly struct StackFrameAddress : IEquatable<StackFrameAddress>
{
    private readonly long _frameBase;
    private readonly DkmClrMethodId _methodId;
    private readonly int _ilOffset;

    public StackFrameAddress(AsyncFrame frame)
    {
        // A frame missing either value has no fixed address, so it is rejected rather than stored
        // with a default of zero.
        if (!frame.FrameBase.HasValue || !frame.IlOffset.HasValue)
        {
            throw new ArgumentException("AsyncFrame should be bound to specific FrameBase and ILOffset.");
        }

        _frameBase = frame.FrameBase.Value;
        _methodId = frame.Method.Id;
        _ilOffset = frame.IlOffset.Value;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(_frameBase, _methodId, _ilOffset);
    }

    public override bool Equals(object? obj)
    {
        if (obj is StackFrameAddress other)
        {
            return Equals(other);
        }

        return false;
    }

    public bool Equals(StackFrameAddress other)
    {
        // Two addresses are equal only when all three fields match, and GetHashCode combines the
        // same three, so equal addresses hash alike.
        return _methodId.Equals(other._methodId) && _ilOffset == other._ilOffset && _frameBase == other._frameBase;
    }
}
