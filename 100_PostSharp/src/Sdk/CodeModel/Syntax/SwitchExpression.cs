using System.Collections.Generic;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// A multiway switch (maps on the MSIL switch instruction).
/// </summary>
public sealed class SwitchExpression : Expression, ISwitchExpression
{
    /// <summary>
    /// Always void: the switch transfers control and leaves no value.
    /// </summary>
    private readonly ITypeSignature type;

    /// <summary>
    /// In MSIL switch, a condition value i selects the i-th entry of the cases array. A value
    /// outside the array falls through to the next instruction.
    /// </summary>
    internal SwitchExpression( Expression expression, IBlockExpression[] cases ) : base(expression.ParentMethodBody)
    {
        this.Targets = cases;
        // The void type is taken from the condition's module, so both signatures belong to the
        // same module.
        this.type = expression.ReturnType.Module.Cache.GetIntrinsic( IntrinsicType.Void );
        this.Condition = expression;
    }

    /// <summary>
    /// Gets the <see cref="Expression"/> to be evaluated to determine the switch target.
    /// </summary>
    public Expression Condition { get; private set; }

    /// <summary>
    /// Gets all switch targets.
    /// </summary>
    public IBlockExpression[] Targets { get; private set; }

    IExpression ISwitchExpression.Condition => this.Condition;
    IList<IExpression> ISwitchExpression.Targets => this.Targets;

    public override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.Switch;

    public override ITypeSignature ReturnType => this.type;
}
