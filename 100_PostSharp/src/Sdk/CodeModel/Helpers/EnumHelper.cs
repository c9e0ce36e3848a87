/*
 * Finds the underlying intrinsic type of an enumeration by scanning its type definition's fields
 * for the first field that has no default value. In an enum, that is the instance value field
 * rather than one of the named constants.
 */
using System.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    public static class EnumHelper
    {
        public static IntrinsicTypeSignature GetUnderlyingType(IType type)
        {
            return GetUnderlyingType(type, true);
        }


        public static IntrinsicTypeSignature GetUnderlyingType(IType type, bool throwIfNotEnum)
        {
            TypeDefDeclaration typeDef = type.GetTypeDefinition();
            foreach (FieldDefDeclaration field in typeDef.Fields)
            {
                // Only the first field without a default decides the result. An intrinsic type is
                // returned; any other type ends the search, and the method throws or returns null,
                // as it also does when no such field exists.
                if ((field.Attributes & FieldAttributes.HasDefault) == 0)
                {
                    IntrinsicTypeSignature fieldType = field.FieldType as IntrinsicTypeSignature;
                    if (fieldType == null)
                        // Stop on the first entry.
                        break;

                    return fieldType;
                }
            }

            if (throwIfNotEnum)
                throw ExceptionHelper.Core.CreateArgumentException("type", "NotAnEnumeration");
            else
                return null;
        }
    }
}
