/*
 * Represents a leaf expression with no operand, whose element kind and result type are supplied by
 * the caller. With no operand to depend on, it always reports that it can be reordered.
 */
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// An expression that does not have operand, like <c>Ldc</c>.
/// </summary>
public sealed class ZeroaryExpression : Expression, IZeroaryExpression
{
    private readonly MethodBodyElementKind syntaxElementKind;
    private readonly ITypeSignature type;

    internal ZeroaryExpression(
        SyntaxMethodBody methodBody,
        MethodBodyElementKind syntaxElementKind,
        ITypeSignature type) : base(methodBody)
    {
        this.syntaxElementKind = syntaxElementKind;
        this.type = type;
    }

    public override MethodBodyElementKind MethodBodyElementKind => this.syntaxElementKind;

    public override ITypeSignature ReturnType => this.type;

    public override bool CanReorder => true;
}
