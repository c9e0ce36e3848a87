using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// An expression that reads a value from the address computed by another expression (maps on the <c>LdindXxx</c>
/// MSIL instructions).
/// </summary>
public sealed class ValueOfExpression : UnaryExpression, IValueOfExpression
{
    /// <summary>
    /// The kind is always ValueOf. The volatile flag and alignment record the MSIL prefixes that
    /// preceded the load.
    /// </summary>
    internal ValueOfExpression( SyntaxMethodBody methodBody, ITypeSignature type, Expression operand, bool isVolatile,
        AddressAlignment alignment )
        : base( methodBody, MethodBodyElementKind.ValueOf, type, operand )
    {
        this.IsVolatile = isVolatile;
        this.Alignment = alignment;
    }

    /// <summary>
    /// Gets an alignment hint for the target address (the <c>align</c> prefix in MSIL).
    /// </summary>
    public AddressAlignment Alignment { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the read access is volatile (the <c>volatile</c> prefix in MSIL).
    /// </summary>
    public bool IsVolatile { get; private set; }
}
