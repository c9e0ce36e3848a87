using System.Reflection;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// An expression that makes a read access to a parameter.
/// </summary>
public sealed class ParameterExpression : Expression, IParameterExpression
{
    internal ParameterExpression(SyntaxMethodBody methodBody, ParameterDeclaration parameter) : base(methodBody)
    {
        this.Parameter = parameter;
    }

    /// <summary>
    /// Gets the <see cref="ParameterDeclaration"/> of the accessed parameter.
    /// </summary>
    public ParameterDeclaration Parameter { get; private set; }

    /// <summary>
    /// Binds the parameter with the parent body's generic type and method arguments, so a parameter
    /// typed by a generic argument resolves to that argument.
    /// </summary>
    ParameterInfo IParameterExpression.Parameter
        => this.Parameter.GetSystemParameter( this.ParentMethodBody.GenericTypeArguments, this.ParentMethodBody.GenericMethodArguments, BindingOptions.Default );

    public override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.Parameter;

    /// <summary>
    /// Parameters can have their address taken (ldarga in MSIL), so this expression is addressable.
    /// </summary>
    public override ITypeSignature ReturnType => this.Parameter.ParameterType;

    public override bool IsAddressable => true;

    /// <summary>
    /// A read of a parameter has no side effects, so it may be moved relative to other expressions;
    /// the syntax builder spills the stack before a store to a parameter (starg).
    /// </summary>
    public override bool CanReorder => true;
}
