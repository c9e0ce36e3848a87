/*
 * Maps a type or type member to a DeclarationIdentifier built from three numbers: the assembly id
 * of the declaration's module, the metadata token index of the declaring type (or of the type
 * itself), and the member's ordinal. Method specs and member references are first resolved to
 * their definitions, so a generic instance or a reference yields the same identifier as the
 * definition it points to. Types keep ordinal 0. Any other token kind, a member outside a
 * TypeDefDeclaration, or a member whose ordinal is unset throws ArgumentOutOfRangeException.
 */
using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Returns a unique identifier for members of a module, and declarations of these members.
    /// Can also return a member or a declaration based on an identifier.
    /// </summary>
    public static class DeclarationIdentifierGenerator
    {
        /// <summary>
        /// Gets a unique identifier for a type or type member.
        /// </summary>
        public static DeclarationIdentifier GetDeclarationIdentifer( IMetadataDeclaration declaration )
        {
            int assemblyId = (int) ImplementationNameGenerator.GetAssemblyId( declaration.Module );
            int ordinal = 0;
            TypeDefDeclaration declaringType;
            // A TypeDefDeclaration is its own declaring type and keeps ordinal 0, so its
            // identifier is (assembly id, its token index, 0).
            if ( !(declaration is TypeDefDeclaration typeDefDeclaration) )
            {
                switch ( declaration.GetTokenType() )
                {
                    case TokenType.MethodSpec:
                        // A generic method instance is replaced by its method definition, then
                        // handled by the shared member path through the goto.
                        declaration = ((MethodSpecDeclaration) declaration).GetMethodDefinition();
                        goto case TokenType.FieldDef;
                    case TokenType.MemberRef:
                        // A MemberRef is treated as a method if it implements IMethod and
                        // otherwise as a field; either way it is resolved to its definition before
                        // its ordinal is read.
                        if ( declaration is IMethod method )
                        {
                            declaration = method.GetMethodDefinition();
                            goto case TokenType.FieldDef;
                        }
                        else
                        {
                            declaration = ((IField)declaration).GetFieldDefinition();
                            goto case TokenType.FieldDef;
                        }
                    case TokenType.FieldDef:
                    case TokenType.MethodDef:
                    case TokenType.Event:
                    case TokenType.Property:
                        IMember member = (IMember) declaration;
                        // The identifier needs the token index of a TypeDefDeclaration, so members
                        // whose declaring type is anything else are rejected.
                        declaringType = member.DeclaringType as TypeDefDeclaration;
                        if ( declaringType == null )
                            throw new ArgumentOutOfRangeException( "declaration",
                                "The declaration is not a member of a TypeDefDeclaration." );
                        ordinal = ((IPositioned) declaration).Ordinal;
                        // int.MaxValue is the value treated here as "ordinal not set".
                        if ( ordinal == int.MaxValue )
                            throw new ArgumentOutOfRangeException( "declaration", "The Ordinal property is not set." );
                        break;
                    default:
                        throw new ArgumentOutOfRangeException( "declaration", "Not a supported kind of declaration." );
                }
            }
            else
                declaringType = typeDefDeclaration;

            // Example: a field with ordinal 3 in the type whose token index is 12 yields
            // (assemblyId, 12, 3).
            return new DeclarationIdentifier( assemblyId, declaringType.MetadataToken.Index, ordinal );
        }
    }
}
