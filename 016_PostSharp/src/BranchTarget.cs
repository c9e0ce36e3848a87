/*
 * Immutable pair of an integer index and the instruction sequence a branch targets, set only by
 * the constructor.
 */
using PostSharp.Sdk.CodeModel;

internal struct BranchTarget
{
    public BranchTarget( int index, InstructionSequence branchSequence )
        : this()
    {
        this.Index = index;
        this.BranchSequence = branchSequence;
    }

    public int Index { get; private set; }

    public InstructionSequence BranchSequence { get; private set; }
}
