/*
 * Builds a DeclarationIdentifier from the module's assembly id, the metadata token of a type
 * definition written as a CSV string, and an ordinal. A type definition is identified by its own
 * token with ordinal 0. Fields, methods, events and properties use their declaring type's token
 * and their own ordinal, and method specifications and member references are first reduced to
 * their definitions.
 */
#region using

using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using TokenType = PostSharp.Sdk.CodeModel.TokenType;

#endregion

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Computes a <see cref="DeclarationIdentifier"/> from a <see cref="IMetadataDeclaration"/>.
    /// </summary>
    public static class DeclarationIdentifierGenerator
    {
        /// <summary>
        /// Computes a <see cref="DeclarationIdentifier"/> from a <see cref="IMetadataDeclaration"/>.
        /// </summary>
        /// <param name="declaration">A declaration.</param>
        public static DeclarationIdentifier GetDeclarationIdentifer(IMetadataDeclaration declaration)
        {
            int assemblyId = ImplementationNameGenerator.GetAssemblyId(declaration.Module);
            int ordinal = 0;

            TypeDefDeclaration typeDefDeclaration = declaration as TypeDefDeclaration;

            if (typeDefDeclaration == null)
            {
                // Each goto into the FieldDef case sends the resolved definition down the member
                // path; for example a MemberRef to a method becomes its definition, then yields
                // that method's declaring type and ordinal.
                switch (declaration.GetTokenType())
                {
                    case TokenType.MethodSpec:
                        declaration = ((MethodSpecDeclaration) declaration).GetMethodDefinition();
                        goto case TokenType.FieldDef;
                    case TokenType.MemberRef:
                        IMethod method = declaration as IMethod;
                        if (method != null)
                        {
                            declaration = method.GetMethodDefinition();
                            goto case TokenType.FieldDef;
                        }
                        else
                        {
                            // A MemberRef that is not an IMethod is cast to IField, so a
                            // declaration that is neither makes this cast throw
                            // InvalidCastException.
                            declaration = ((IField)declaration).GetFieldDefinition();
                            goto case TokenType.FieldDef;
                        }

                    case TokenType.FieldDef:
                    case TokenType.MethodDef:
                    case TokenType.Event:
                    case TokenType.Property:
                        IMember member = (IMember) declaration;

                        // A member whose declaring type is not a TypeDefDeclaration has no type
                        // definition token to use and is rejected.
                        typeDefDeclaration = member.DeclaringType as TypeDefDeclaration;
                        if (typeDefDeclaration == null)
                        {
                            throw new ArgumentOutOfRangeException("declaration",
                                                                  "The declaration is not a member of a TypeDefDeclaration.");
                        }

                        IPositioned positioned = (IPositioned) declaration;
                        ordinal = positioned.Ordinal;
                        // Int32.MaxValue marks an ordinal that was never assigned; a method at
                        // ordinal 3 in a type with token T gives (assemblyId, T as CSV, 3).
                        if (ordinal == Int32.MaxValue)
                        {
                            throw new ArgumentOutOfRangeException("declaration", "The Ordinal property is not set.");
                        }
                        break;

                    // Any other token kind is rejected.
                    default:
                        throw new ArgumentOutOfRangeException("declaration", "Not a supported kind of declaration.");
                }
            }

            DeclarationIdentifier declarationIdentifier = new DeclarationIdentifier(
                assemblyId,
                typeDefDeclaration.MetadataToken.ToCsvString(),
                ordinal);

            return declarationIdentifier;
        }
    }

}
