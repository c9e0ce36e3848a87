/*
 * Extends the Visual Studio code model's CodeTypeRef with a check that tells whether a referenced
 * type is a reference type. It decides by mapping the TypeKind and, for types defined in code, the
 * element kind of the type the reference points to.
 */
using EnvDTE;
using PostSharp.HQ;

namespace PostSharp.VisualStudio.Utils
{
    static class CodeTypeRefExtensions
    {
        public static bool IsReferenceType(this CodeTypeRef type)
        {
            // TypeKind decides first, and only vsCMTypeRefCodeType needs the referenced CodeType
            // to be inspected.
            switch (type.TypeKind)
            {
                case vsCMTypeRef.vsCMTypeRefOther:
                    return false;

                case vsCMTypeRef.vsCMTypeRefCodeType:
                    // For a code type, classes, interfaces and delegates count as reference types,
                    // and any other element kind, such as a struct or enum, yields false.
                    switch (type.CodeType.Kind)
                    {
                        case vsCMElement.vsCMElementClass:
                        case vsCMElement.vsCMElementInterface:
                        case vsCMElement.vsCMElementDelegate:
                            return true;

                        default:
                            return false;
                    }

                case vsCMTypeRef.vsCMTypeRefArray:
                case vsCMTypeRef.vsCMTypeRefString:
                case vsCMTypeRef.vsCMTypeRefObject:
                    return true;

                case vsCMTypeRef.vsCMTypeRefVoid:
                case vsCMTypeRef.vsCMTypeRefPointer:
                case vsCMTypeRef.vsCMTypeRefByte:
                case vsCMTypeRef.vsCMTypeRefChar:
                case vsCMTypeRef.vsCMTypeRefShort:
                case vsCMTypeRef.vsCMTypeRefInt:
                case vsCMTypeRef.vsCMTypeRefLong:
                case vsCMTypeRef.vsCMTypeRefFloat:
                case vsCMTypeRef.vsCMTypeRefDouble:
                case vsCMTypeRef.vsCMTypeRefDecimal:
                case vsCMTypeRef.vsCMTypeRefBool:
                case vsCMTypeRef.vsCMTypeRefVariant:
                    return false;

                // A kind not listed above is not thrown as an error: a warning naming the kind is
                // traced and the method answers false, as it does for value kinds.
                default:
                    TraceUtility.TraceWarning(string.Format("CodeTypeRefExtensions.IsReferenceType: Unexpected value for TypeKind: {0}", type.TypeKind));
                    return false;
            }
        }
    }
}
