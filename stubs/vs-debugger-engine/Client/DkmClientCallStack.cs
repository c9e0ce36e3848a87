// Stands in for what the IDE-side debugger client uses of the call-stack types of the IDE debugger's engine API
// (Microsoft.VisualStudio.Debugger.CallStack; Concord, not served), beside the frames of DkmCallStack.cs: the context
// of one walk of a thread's stack (to which the client attaches its data), the frames the client creates in place of
// a walked frame (a frame of its own description, hidden or not the user's code) and the formatted frame it renames.
// Data holders; only what the client uses.
using System;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Symbols;

namespace Microsoft.VisualStudio.Debugger.CallStack
{
    public partial class DkmStackContext : DkmDataContainer
    {
        public DkmStackContext( DkmThread thread, DkmInspectionSession inspectionSession, DkmFrameFormatOptions formatOptions )
        {
            this.Thread = thread;
            this.InspectionSession = inspectionSession;
            this.FormatOptions = formatOptions;
        }

        public DkmThread Thread { get; }

        public DkmInspectionSession InspectionSession { get; }

        public DkmFrameFormatOptions FormatOptions { get; }
    }

    [Flags]
    public enum DkmStackWalkFrameFlags
    {
        None = 0,
        NonuserCode = 0x2,
        Hidden = 0x2000
    }

    public partial class DkmStackWalkFrame
    {
        public static DkmStackWalkFrame Create( DkmThread thread, DkmInstructionAddress instructionAddress, ulong frameBase, uint frameSize,
                                                DkmStackWalkFrameFlags flags, string description, DkmFrameRegisters registers,
                                                ReadOnlyCollection<DkmStackWalkFrameAnnotation> annotations )
            => new DkmStackWalkFrame( thread, instructionAddress, frameBase, description )
            {
                FrameSize = frameSize, Flags = flags, Registers = registers, Annotations = annotations
            };

        public DkmRuntimeInstance RuntimeInstance => this.InstructionAddress?.RuntimeInstance;

        public uint FrameSize { get; set; }

        public DkmStackWalkFrameFlags Flags { get; set; }

        public DkmFrameRegisters Registers { get; set; }

        public ReadOnlyCollection<DkmStackWalkFrameAnnotation> Annotations { get; set; }
    }

    /// <summary>
    /// A walked frame as the engine's formatter shows it (name, return type, source position).
    /// </summary>
    public partial class DkmStackFrame : DkmStackWalkFrame
    {
        private DkmStackFrame( DkmStackWalkFrame stackWalkFrame, string frameName )
            : base( stackWalkFrame.Thread, stackWalkFrame.InstructionAddress, stackWalkFrame.FrameBase, stackWalkFrame.Description )
        {
            this.FrameName = frameName;
            this.FrameSize = stackWalkFrame.FrameSize;
            this.Flags = stackWalkFrame.Flags;
            this.Registers = stackWalkFrame.Registers;
            this.Annotations = stackWalkFrame.Annotations;
        }

        public static DkmStackFrame Create( DkmStackWalkFrame stackWalkFrame, DkmFrameFormatOptions formatOptions, DkmCompilerId compilerId,
                                            string frameName, string returnType, DkmSourcePosition sourcePosition )
            => new DkmStackFrame( stackWalkFrame, frameName )
            {
                CompilerId = compilerId, ReturnType = returnType, SourcePosition = sourcePosition
            };

        public DkmCompilerId CompilerId { get; private set; }

        public string ReturnType { get; private set; }

        public DkmSourcePosition SourcePosition { get; private set; }
    }

    /// <summary>
    /// The registers of a frame, which the client only passes on.
    /// </summary>
    public class DkmFrameRegisters
    {
    }

    /// <summary>
    /// An annotation of a frame, which the client only passes on.
    /// </summary>
    public class DkmStackWalkFrameAnnotation
    {
    }
}

namespace Microsoft.VisualStudio.Debugger.Symbols
{
    /// <summary>
    /// The source position of a frame, which the client only passes on.
    /// </summary>
    public class DkmSourcePosition
    {
    }
}

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public partial class DkmClrInstructionAddress
    {
        public new DkmClrRuntimeInstance RuntimeInstance => (DkmClrRuntimeInstance) base.RuntimeInstance;
    }
}
