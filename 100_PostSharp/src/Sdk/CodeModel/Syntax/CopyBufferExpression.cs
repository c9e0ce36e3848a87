using PostSharp.Reflection.MethodBody;
using PostSharp.Serialization;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// Represents a copy of bufferes being copied like memcpy.
/// </summary>
public sealed class CopyBufferExpression : Expression, ICopyBufferExpression
{

    private readonly ITypeSignature type;

    internal CopyBufferExpression(
        Expression source, Expression destination, Expression length, bool isVolatile, AddressAlignment alignment
    ) : base(source.ParentMethodBody)
    {
        Alignment = alignment;
        IsVolatile = isVolatile;
        Source = source;
        Destination = destination;
        Length = length;

        type = source.ReturnType.Module.Cache.GetIntrinsic(IntrinsicType.Void);
    }

    /// <summary>
    /// Gets the pointer to an expression computing the source address of the copied memory.
    /// </summary>
    public Expression Source { get; private set; }

    /// <summary>
    /// Gets the pointer to an expression computing the destination address of the copied memory.
    /// </summary>
    public Expression Destination { get; private set; }

    /// <summary>
    /// Gets the expression computing the amount of bytes to be copied.
    /// </summary>
    public Expression Length { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the memory accesses are volatile.
    /// </summary>
    public bool IsVolatile { get; private set; }

    /// <summary>
    /// Gets the address alignment.
    /// </summary>
    public AddressAlignment Alignment { get; private set; }

    /// <summary>
    /// Gets the pointer to an expression computing the source address of the copied memory.
    /// </summary>
    IExpression ICopyBufferExpression.Source
    {
        get { return Source; }
    }

    /// <summary>
    /// Gets the pointer to an expression computing the destination address of the copied memory.
    /// </summary>
    IExpression ICopyBufferExpression.Destination
    {
        get { return Destination; }
    }

    /// <summary>
    /// Gets the expression computing the amount of bytes to be copied.
    /// </summary>
    IExpression ICopyBufferExpression.Length
    {
        get { return Length; }
    }

    /// <summary>
    /// Gets the kind of the current <see cref="MethodBodyElementKind"/>.
    /// </summary>
    public override MethodBodyElementKind MethodBodyElementKind
    {
        get { return MethodBodyElementKind.CopyBuffer; }
    }

    /// <summary>
    /// Gets the type of the current <see cref="T:PostSharp.Sdk.CodeModel.Expression"/>.
    /// </summary>
    public override ITypeSignature ReturnType
    {
        get { return type; }
    }

}
