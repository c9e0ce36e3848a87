// Stands in for the call-stack types of the IDE debugger's engine API (Microsoft.VisualStudio.Debugger.CallStack and the
// inspection session of .Evaluation; Concord, not served): a frame as the stack walk gives it, the walk over a thread's
// frames, the formatted frame and its options. Only what the code uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Debugger.Evaluation;

namespace Microsoft.VisualStudio.Debugger.CallStack
{
    public partial class DkmStackWalkFrame
    {
        public DkmStackWalkFrame( DkmThread thread, DkmInstructionAddress instructionAddress, ulong frameBase, string description )
        {
            this.Thread = thread;
            this.InstructionAddress = instructionAddress;
            this.FrameBase = frameBase;
            this.Description = description;
        }

        public DkmThread Thread { get; }

        public DkmProcess Process => this.Thread.Process;

        public DkmInstructionAddress InstructionAddress { get; }

        public ulong FrameBase { get; }

        /// <summary>
        /// The frame's name as the engine's formatter writes it.
        /// </summary>
        public string Description { get; }

        public DkmStackFrame Format( DkmInspectionSession inspectionSession, DkmFrameFormatOptions options )
            => DkmStackFrame.Create( this, options, default, this.Description, null, null );
    }

    public partial class DkmStackFrame
    {
        public string FrameName { get; }
    }

    public partial class DkmStackWalkContext : IDisposable
    {
        private readonly DkmThread thread;
        private int position;

        private DkmStackWalkContext( DkmThread thread )
        {
            this.thread = thread;
        }

        public static DkmStackWalkContext Create( DkmThread thread, object threadContext, object filterOptions ) => new DkmStackWalkContext( thread );

        /// <summary>
        /// Gives the next <paramref name="frameCount"/> frames of the thread, innermost first, when the work list runs.
        /// </summary>
        public void RuntimeWalkNextFrames( DkmWorkList workList, uint frameCount,
                                           DkmCompletionRoutine<DkmRuntimeWalkNextFramesAsyncResult> completionRoutine )
            => workList.Add(
                () =>
                {
                    var frames = this.thread.Frames.Skip( this.position ).Take( (int) Math.Min( frameCount, int.MaxValue ) ).ToArray();
                    this.position += frames.Length;
                    completionRoutine( new DkmRuntimeWalkNextFramesAsyncResult( frames, 0 ) );
                } );

        public void Dispose()
        {
        }
    }

    public readonly struct DkmRuntimeWalkNextFramesAsyncResult
    {
        public DkmRuntimeWalkNextFramesAsyncResult( DkmStackWalkFrame[] frames, int errorCode )
        {
            this.Frames = frames;
            this.ErrorCode = errorCode;
        }

        public DkmStackWalkFrame[] Frames { get; }

        public int ErrorCode { get; }
    }

    public partial class DkmFrameFormatOptions
    {
        public DkmFrameFormatOptions( DkmVariableInfoFlags argumentFlags, DkmFrameNameFormatOptions nameOptions, DkmEvaluationFlags evaluationFlags,
                                      uint timeout, uint radix )
        {
        }
    }

    [Flags]
    public enum DkmVariableInfoFlags
    {
        None = 0
    }

    [Flags]
    public enum DkmFrameNameFormatOptions
    {
        None = 0
    }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation
{
    [Flags]
    public enum DkmEvaluationFlags
    {
        None = 0
    }

    public partial class DkmInspectionSession : IDisposable
    {
        private DkmInspectionSession( DkmProcess process )
        {
            this.Process = process;
        }

        public static DkmInspectionSession Create( DkmProcess process, object sourceId ) => new DkmInspectionSession( process );

        public DkmProcess Process { get; }

        public void Dispose()
        {
        }
    }
}
