using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;


/// <summary>
/// Encapsulates a <i>depth-first</i> visitor of type signatures.
/// </summary>
internal abstract class TypeSignatureVisitor<T>
{
    private T returnValue;
    private bool hasExited;

    /// <summary>
    /// Sets the value returned by the visit and stops the visit.
    /// </summary>
    /// <param name="result">Result value.</param>
    protected void SetResult(T result)
    {
		this.returnValue = result;
        this.hasExited = true;
    }

    /// <summary>
    /// Visits a type signature element.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    public virtual T VisitTypeSignature(ITypeSignature typeSignature)
    {
        T result;
        switch( typeSignature.TypeSignatureElementKind)
        {
            case TypeSignatureElementKind.GenericParameter:
                result = this.VisitGenericParameter((GenericParameterDeclaration) typeSignature);
                break;


            case TypeSignatureElementKind.TypeDef:
                result = this.VisitTypeDef((TypeDefDeclaration) typeSignature);
                break;

            case TypeSignatureElementKind.TypeRef:
                result = this.VisitTypeRef((TypeRefDeclaration) typeSignature);
                break;

            case TypeSignatureElementKind.TypeSpec:
                result = this.VisitTypeSpec((TypeSpecDeclaration) typeSignature);
                break;


            case TypeSignatureElementKind.Array:
                result = this.VisitArray((ArrayTypeSignature) typeSignature);
                break;

            case TypeSignatureElementKind.Boxed:
                result = this.VisitBoxed((BoxedTypeSignature) typeSignature);
                break;

            case TypeSignatureElementKind.CustomModifier:
                result = this.VisitCustomModifier((CustomModifierTypeSignature) typeSignature);
                break;

            case TypeSignatureElementKind.GenericInstance:
                result = this.VisitGenericInstance((GenericTypeInstanceTypeSignature) typeSignature);
                break;

            case TypeSignatureElementKind.GenericParameterReference:
                result = this.VisitGenericParameterReference((GenericParameterTypeSignature) typeSignature);
                break;


            case TypeSignatureElementKind.Intrinsic:
                result = this.VisitIntrinsic((IntrinsicTypeSignature) typeSignature);
                break;

            case TypeSignatureElementKind.MethodPointer:
                result = this.VisitMethodPointer((MethodPointerTypeSignature) typeSignature);
                break;

            case TypeSignatureElementKind.Pinned:
                result = this.VisitPinned((PinnedTypeSignature) typeSignature);
                break;
            
            case TypeSignatureElementKind.Pointer:
                result = this.VisitPointer((PointerTypeSignature) typeSignature);
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        if ( this.hasExited )
            return this.returnValue;
        else
            return result;
    }

    /// <summary>
    /// Visits the element type of a <see cref="TypeSignature"/>.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitElementType( TypeSignature typeSignature )
    {
        T result = this.VisitTypeSignature(typeSignature.ElementType);
        if ( this.hasExited )
            return this.returnValue;
        else
            return result;
    }
    

    /// <summary>
    /// Visits an instance of <see cref="PointerTypeSignature"/>.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitPointer( PointerTypeSignature typeSignature )
    {
        return this.VisitElementType(typeSignature);
    }

    /// <summary>
    /// Visits an instance of <see cref="PinnedTypeSignature"/>.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitPinned( PinnedTypeSignature typeSignature)
    {
        return this.VisitElementType(typeSignature);
    }

    /// <summary>
    /// Visits an instance of <see cref="MethodPointerTypeSignature"/>. To called by an instance of 
    /// <see cref="MethodPointerTypeSignature" /> during a visit, e.g. in a  <see cref="PointerTypeSignature" />.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitMethodPointer(MethodPointerTypeSignature typeSignature)
    {
        return default(T);
    }

    /// <summary>
    /// Visits an instance of <see cref="IntrinsicTypeSignature"/>. To called by an instance of 
    /// <see cref="IntrinsicTypeSignature" /> during a visit.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitIntrinsic( IntrinsicTypeSignature typeSignature )
    {
        return default(T);
    }

    /// <summary>
    /// Visits an instance of <see cref="GenericParameterTypeSignature"/>. To called by an instance of 
    /// <see cref="GenericParameterTypeSignature" /> during a visit.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitGenericParameterReference( GenericParameterTypeSignature typeSignature )
    {
        return default(T);
    }

    /// <summary>
    /// Visits an instance of <see cref="GenericTypeInstanceTypeSignature"/>. To called by an instance of 
    /// <see cref="GenericTypeInstanceTypeSignature" /> during a visit.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitGenericInstance( GenericTypeInstanceTypeSignature typeSignature )
    {
        this.VisitTypeSignature(typeSignature.GenericDefinition);
        if (this.hasExited)
            return this.returnValue;


        foreach ( ITypeSignature argument in typeSignature.GenericArguments)
        {
            this.VisitTypeSignature(argument);
            if (this.hasExited)
                return this.returnValue;
        }

        return default(T);
    }


    /// <summary>
    /// Visits an instance of <see cref="CustomModifierTypeSignature"/>. To called by an instance of 
    /// <see cref="CustomModifierTypeSignature" /> during a visit.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitCustomModifier( CustomModifierTypeSignature typeSignature )
    {
        return this.VisitElementType(typeSignature);
    }

    /// <summary>
    /// Visits an instance of <see cref="BoxedTypeSignature"/>. To called by an instance of 
    /// <see cref="BoxedTypeSignature" /> during a visit.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitBoxed(BoxedTypeSignature typeSignature )
    {
        return this.VisitElementType(typeSignature);
    }

    /// <summary>
    /// Visits an instance of <see cref="ArrayTypeSignature"/>. To called by an instance of 
    /// <see cref="ArrayTypeSignature" /> during a visit.
    /// </summary>
    /// <param name="typeSignature">Type signature element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
	protected virtual T VisitArray( ArrayTypeSignature typeSignature )
    {
        return this.VisitElementType(typeSignature);
    }


    /// <summary>
    /// Visits an instance of <see cref="TypeSpecDeclaration"/>. To called by an instance of 
    /// <see cref="TypeSpecDeclaration" /> during a visit.
    /// </summary>
    /// <param name="typeSpecDeclaration">Declaration being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
	protected virtual T VisitTypeSpec(TypeSpecDeclaration typeSpecDeclaration)
    {
        T result = this.VisitTypeSignature(typeSpecDeclaration.Signature);
        if (this.hasExited)
            return this.returnValue;
        else
            return result;
    }

    /// <summary>
    /// Visits an instance of <see cref="TypeRefDeclaration"/>. To called by an instance of 
    /// <see cref="TypeRefDeclaration" /> during a visit.
    /// </summary>
    /// <param name="typeRefDeclaration">Type declaration element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
    protected virtual T VisitTypeRef(TypeRefDeclaration typeRefDeclaration)
    {
        return default(T);
    }

    /// <summary>
    /// Visits an instance of <see cref="TypeDefDeclaration"/>. To called by an instance of 
    /// <see cref="TypeDefDeclaration" /> during a visit.
    /// </summary>
    /// <param name="typeDefDeclaration">Type declaration element being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
	protected virtual T VisitTypeDef(TypeDefDeclaration typeDefDeclaration)
    {
        return default(T);
    }


    /// <summary>
    /// Visits an instance of <see cref="GenericParameterDeclaration"/>. To called by an instance of 
    /// <see cref="GenericParameterDeclaration" /> during a visit.
    /// </summary>
    /// <param name="typeParameterDeclaration">Type parameter declaration being visited.</param>
    /// <returns>Value returned by the visit (see <see cref="SetResult"/>).</returns>
	protected virtual T VisitGenericParameter(GenericParameterDeclaration typeParameterDeclaration)
    {
        return default(T);
    }
}
