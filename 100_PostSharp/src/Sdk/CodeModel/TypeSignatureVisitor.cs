/*
 * Walks a type signature tree by switching on TypeSignatureElementKind and calling one overridable
 * Visit method per kind. Wrapping signatures (pointer, pinned, custom modifier, boxed, array)
 * recurse into their element type, generic instances recurse into their definition and each
 * argument, and type specs recurse into their signature; every other kind returns default(T). A
 * subclass stops the walk early by calling Return, which sets a shared flag that every recursive
 * step checks, so the stored value travels up through all pending calls.
 */
using System;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    internal abstract class TypeSignatureVisitor<T>
    {
        /// <summary>
        /// Holds the value passed to Return; it is returned only while mustReturn is set.
        /// </summary>
        private T returnValue;
        private bool mustReturn;

        /// <summary>
        /// Nothing in this class clears the flag, so after a Return any later visit on the same
        /// instance also returns this value.
        /// </summary>
        protected void Return(T value)
        {
            this.returnValue = value;
            this.mustReturn = true;
        }

        /// <summary>
        /// Each kind is cast to its concrete declaration or signature class before dispatch. A kind
        /// with no case throws ArgumentOutOfRangeException.
        /// </summary>
        public virtual T VisitTypeSignature( ITypeSignature typeSignature )
        {
            T retValue;

            switch( typeSignature.TypeSignatureElementKind )
            {
                case TypeSignatureElementKind.GenericParameter:
                    retValue = this.VisitGenericParameter( (GenericParameterDeclaration) typeSignature );
                    break;

                case TypeSignatureElementKind.TypeDef:
                    retValue = this.VisitTypeDef( (TypeDefDeclaration) typeSignature );
                    break;

                case TypeSignatureElementKind.TypeRef:
                    retValue = this.VisitTypeRef( (TypeRefDeclaration) typeSignature );
                    break;

                case TypeSignatureElementKind.TypeSpec:
                    retValue = this.VisitTypeSpec( (TypeSpecDeclaration) typeSignature );
                    break;

                case TypeSignatureElementKind.Array:
                    retValue = this.VisitArray( (ArrayTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.Boxed:
                    retValue = this.VisitBoxed( (BoxedTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.CustomModifier:
                    retValue = this.VisitCustomModifier( (CustomModifierTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.GenericInstance:
                    retValue = this.VisitGenericInstance( (GenericTypeInstanceTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.GenericParameterReference:
                    retValue = this.VisitGenericParameterReference( (GenericParameterTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.Intrinsic:
                    retValue = this.VisitIntrinsic( (IntrinsicTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.MethodPointer:
                    retValue = this.VisitMethodPointer( (MethodPointerTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.Pinned:
                    retValue = this.VisitPinned( (PinnedTypeSignature) typeSignature );
                    break;

                case TypeSignatureElementKind.Pointer:
                    retValue = this.VisitPointer( (PointerTypeSignature) typeSignature );
                    break;

                default:
                    throw new ArgumentOutOfRangeException( "typeSignature" );
            }

            // A value set by Return anywhere below this call takes precedence over the value the
            // Visit method returned.
            return this.mustReturn ? this.returnValue : retValue;
        }

        /// <summary>
        /// Shared by all single-element wrappers: the result is whatever visiting ElementType
        /// gives, unless Return was called.
        /// </summary>
        protected virtual T VisitModifier( TypeSignature typeSignature )
        {
            T retValue = this.VisitTypeSignature( typeSignature.ElementType );

            return this.mustReturn ? this.returnValue : retValue;
        }

        protected virtual T VisitPointer( PointerTypeSignature typeSignature )
        {
            return this.VisitModifier( typeSignature );
        }

        protected virtual T VisitPinned( PinnedTypeSignature typeSignature )
        {
            return this.VisitModifier( typeSignature );
        }

        protected virtual T VisitMethodPointer( MethodPointerTypeSignature typeSignature )
        {
            return default( T );
        }

        protected virtual T VisitIntrinsic( IntrinsicTypeSignature typeSignature )
        {
            return default( T );
        }

        protected virtual T VisitGenericParameterReference( GenericParameterTypeSignature typeSignature )
        {
            return default( T );
        }

        /// <summary>
        /// The results of the nested visits are discarded; without a Return it yields default(T).
        /// The definition is visited before the arguments, in argument order, and the walk stops at
        /// the first Return.
        /// </summary>
        protected virtual T VisitGenericInstance( GenericTypeInstanceTypeSignature typeSignature )
        {
            this.VisitTypeSignature( typeSignature.GenericDefinition );

            if( this.mustReturn )
                return this.returnValue;

            foreach( ITypeSignature argument in typeSignature.GenericArguments )
            {
                this.VisitTypeSignature( argument );

                if( this.mustReturn )
                    return this.returnValue;
            }

            return default( T );
        }

        protected virtual T VisitCustomModifier( CustomModifierTypeSignature typeSignature )
        {
            return this.VisitModifier( typeSignature );
        }

        protected virtual T VisitBoxed( BoxedTypeSignature typeSignature )
        {
            return this.VisitModifier( typeSignature );
        }

        protected virtual T VisitArray( ArrayTypeSignature typeSignature )
        {
            return this.VisitModifier( typeSignature );
        }

        /// <summary>
        /// A type spec has no content of its own, so the walk continues into the signature it
        /// wraps.
        /// </summary>
        protected virtual T VisitTypeSpec( TypeSpecDeclaration typeSignature )
        {
            T retValue = this.VisitTypeSignature( typeSignature.Signature );

            return this.mustReturn ? this.returnValue : retValue;
        }

        protected virtual T VisitTypeRef( TypeRefDeclaration typeSignature )
        {
            return default( T );
        }

        protected virtual T VisitTypeDef( TypeDefDeclaration typeSignature )
        {
            return default( T );
        }

        protected virtual T VisitGenericParameter( GenericParameterDeclaration typeSignature )
        {
            return default( T );
        }
    }
}
