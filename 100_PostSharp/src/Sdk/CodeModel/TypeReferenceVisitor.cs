/*
 * Callback invoked with a declaration, the role in which it references a type, and that type;
 * roles range from base types to local variables.
 */
using System.Runtime.CompilerServices;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    internal delegate bool TypeReferenceVisitor( MetadataDeclaration parent, TypeReferenceRole role, ITypeSignature type );

    internal enum TypeReferenceRole
    {
        None,
        BaseType,
        InterfaceImplementation,
        ParameterType,
        FieldType,
        PropertyType,
        EventType,
        LocalVariableType
    }
}
