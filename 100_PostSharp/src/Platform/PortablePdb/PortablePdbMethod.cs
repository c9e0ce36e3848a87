/*
 * Gathers the debug information of one method. The constructor takes either its token and sequence
 * points or a local variable index map. Scopes, state-machine links, primary constructor
 * information and async stepping offsets are filled in after construction.
 * SetAsyncMethodSteppingInfo stores the stepping data and TryGetAsyncMethodSteppingInfo reads it
 * back.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;
using System.Collections.Generic;

namespace PostSharp.Platform.PortablePdb
{
    internal sealed class PortablePdbMethod : IDebugMethod
    {
        /// <summary>
        /// Stays 0 until SetAsyncMethodSteppingInfo runs; while no offsets are stored, TryGet
        /// reports -1 instead.
        /// </summary>
        private int catchHandlerOffset;
        private IReadOnlyList<int>? yieldOffsets;
        private IReadOnlyList<int>? resumeOffsets;

        public PortablePdbMethod( MetadataToken token, SymbolSequencePoint[] sequencePoints )
        {
            this.Token = token;
            this.SequencePoints = sequencePoints;
        }

        /// <summary>
        /// Built from the index map alone, so Token keeps its default value and SequencePoints
        /// stays null.
        /// </summary>
        public PortablePdbMethod( int[] localVariableIndexMap )
        {
            this.LocalVariableIndexMap = localVariableIndexMap;
        }

        public MetadataToken Token { get; }

        public int[]? LocalVariableIndexMap { get; }

        public SymbolSequencePoint[]? SequencePoints { get; }

        public IDebugLocalScope? RootScope { get; internal set; }

        public IReadOnlyList<IDebugStateMachineHoistedLocalScope>? StateMachineHoistedLocalScopes { get; internal set; }

        public MethodDefDeclaration? StateMachineMoveNextMethod { get; set; }

        public MethodDefDeclaration? StateMachineKickoffMethod { get; set; }

        public PortablePdbPrimaryConstructorInformation? PrimaryConstructorInformation { get; set; }

        public bool TryGetAsyncMethodSteppingInfo( out int catchHandlerOffset, out IReadOnlyList<int> yieldOffsets, out IReadOnlyList<int> resumeOffsets )
        {
            // Presence is judged by yieldOffsets alone; resumeOffsets is taken to have been set in
            // the same call.
            if ( this.yieldOffsets != null)
            {
                catchHandlerOffset = this.catchHandlerOffset;
                yieldOffsets = this.yieldOffsets;
                resumeOffsets = this.resumeOffsets!;
                return true;
            }
            else
            {

                // On false, the out lists are null despite their non-nullable types, so callers
                // must check the return value before using them.
                catchHandlerOffset = -1;
                yieldOffsets = null!;
                resumeOffsets = null!;
                return false;
            }
        }

        public CustomDebuggingInformation? CustomDebuggingInformation { get; set; }

        public void SetAsyncMethodSteppingInfo( int catchHandlerOffset, IReadOnlyList<int> yieldOffsets, IReadOnlyList<int> resumeOffsets )
        {
            this.catchHandlerOffset = catchHandlerOffset;
            // Passing null yield offsets makes later TryGet calls return false.
            this.yieldOffsets = yieldOffsets;
            this.resumeOffsets = resumeOffsets;
        }

        public override string ToString() => $"PortablePdbMethod";
    }
}
