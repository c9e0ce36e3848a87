using System.Collections.Generic;
using System.Linq;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// An expression that makes a read access to a local variable.
/// </summary>
public abstract class VariableExpression : Expression, ILocalVariableExpression
{
    /// <summary>
    /// Filled lazily by GetPossibleAssignments.
    /// </summary>
    private IList<IExpression> possibleAssignments;

    /// <summary>
    /// Gets the accessed local variable.
    /// </summary>
    protected abstract ILocalVariable GetVariable();

    internal VariableExpression(SyntaxMethodBody methodBody) : base(methodBody)
    {
    }

    /// <summary>
    /// Sealed, so every derived local-variable read reports the Variable kind and can always be
    /// reordered.
    /// </summary>
    public sealed override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.Variable;

    public sealed override bool CanReorder => true;

    ILocalVariable ILocalVariableExpression.LocalVariable => this.GetVariable();

    /// <summary>
    /// Gets an <see cref="IExpression"/> that produces the value of this variable,
    /// or <c>null</c> it is not a trivial assignment. A trivial assignment is an assignment
    /// reachable from all branches.
    /// </summary>
    public virtual IExpression TrivialValue => null;

    /// <summary>
    /// Gets the list of all possible assignment for this local variable (reachable paths starting from the beginning of
    /// of the method), or <c>null</c> if they cannot be computed.
    /// </summary>
    public IList<IExpression> GetPossibleAssignments()
        => this.possibleAssignments ?? (this.possibleAssignments = DataFlowAnalyzer.GetPossibleAssignments( this ).ToList() );
}
