/*
 * Represents an expression with one operand. The element kind and the result type are supplied by
 * the builder rather than fixed by the class, so one class serves many operators, and
 * ValueOfExpression derives from it.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// A unary operator.
/// </summary>
public class UnaryExpression : Expression, IUnaryExpression
{
    private readonly MethodBodyElementKind syntaxElementKind;
    private readonly ITypeSignature type;

    internal UnaryExpression( SyntaxMethodBody methodBody, MethodBodyElementKind syntaxElementKind, ITypeSignature type, Expression operand ) : base(methodBody)
    {
        this.syntaxElementKind = syntaxElementKind;
        this.type = type;
        this.Value = operand;
    }

    /// <summary>
    /// Gets the value to which the operator is applied.
    /// </summary>
    public Expression Value { get; private set; }

    public override MethodBodyElementKind MethodBodyElementKind => this.syntaxElementKind;

    public override ITypeSignature ReturnType => this.type;

    public override bool CanReorder
    {
        get
        {
            // AddressOf and LVA are never reorderable, whatever their operand is; every other kind
            // takes the operand's answer, so reorderability is decided recursively down the tree.
            switch (this.syntaxElementKind)
            {
                case MethodBodyElementKind.AddressOf:
                case MethodBodyElementKind.LVA:
                    return false;
                default:
                    return this.Value.CanReorder;
            }
        }
    }


    IExpression IUnaryExpression.Value => this.Value;

    internal override Expression Clone()
    {
        // The operand is cloned after the base clone so that the copy gets its own operand
        // subtree; a null operand is left as it is.
        var clone = (UnaryExpression) base.Clone();

        if ( clone.Value != null )
        {
            clone.Value = clone.Value.Clone();
        }

        return clone;
    }
}
