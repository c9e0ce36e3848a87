using PostSharp.Sdk.CodeModel;
using System;

namespace PostSharp.Sdk.AspectInfrastructure
{
    internal struct AwaitOnCompletedBranch
    {
        public AwaitOnCompletedBranch(
            int index,
            InstructionSequence branchSequence) : this()
        {
            Index = index;
            BranchSequence = branchSequence;
        }

        public int Index { get; private set; }

        /// <summary>
        /// The <see cref="InstructionSequence"/> added in the <see cref="AwaitKind.None"/> branch such as:
        /// if (awaiter.IsCompleted)
        /// {
        ///    // branchSequence:
        ///    awaiter.GetResult();
        ///    // end of branchSequence
        /// }
        /// else ...
        /// </summary>
        public InstructionSequence BranchSequence { get; private set; }
    }
}
