/*
 * Builds a custom attribute instance of System.Runtime.CompilerServices.IsReadOnlyAttribute for
 * use in a given type's module. The attribute's parameterless constructor is located through the
 * module's Cache using a local lookup function. If no constructor can be found, error LA0202 is
 * reported against the type and null is returned.
 */
using System;
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Metadata.Abstractions;

internal static class ReadOnlyAttributeHelper
{
    private const string IsReadOnlyAttributeTypeName = "System.Runtime.CompilerServices.IsReadOnlyAttribute";

    public static bool IsReadOnlyAttributeName( string name )
    {
        return name == IsReadOnlyAttributeTypeName;
    }

    public static CustomAttributeDeclaration? GetIsReadOnlyAttribute(
        TypeDefDeclaration contextType )
    {
        var methodDefCache = contextType.Module.Cache;
        // The local function is the factory handed to the cache, keyed by that function.
        var constructor = methodDefCache.GetModuleItem( IsReadOnlyAttributeConstructor );

        if ( constructor == null )
        {
            // Callers must handle the null result; the diagnostic is the only other signal.
            Diagnostics2.Instance.Write( contextType, SeverityType.Error, "LA0202", contextType );

            return null;
        }

        return new CustomAttributeDeclaration( constructor );

        static IMethod? IsReadOnlyAttributeConstructor( ModuleDeclaration module )
        {
            var customAttribute = module.FindType( IsReadOnlyAttributeTypeName, BindingOptions.DontThrowException );

            if ( customAttribute == null )
            {
                // When the type is not directly visible, it is looked up again as a qualified name
                // in the assembly that declares CompilerGeneratedAttribute.
                var compilerGenerated = module.FindType( typeof(CompilerGeneratedAttribute) );
                var systemAssembly = compilerGenerated.DeclaringAssembly;
                var isReadOnlyReference = new AssemblyQualifiedTypeName( IsReadOnlyAttributeTypeName, systemAssembly );

                customAttribute = module.FindType( isReadOnlyReference, BindingOptions.DontThrowException );
            }

            // Matches only an instance constructor that returns void and takes no parameters.
            var ctorSignature =
                new MethodSignature( module, CallingConvention.HasThis, IntrinsicTypeSignature.GetInstance( IntrinsicType.Void, module ),
                    EmptyArray<ITypeSignature>.GetInstance(), 0 );

            // Yields null when either the type or the constructor is missing.
            return customAttribute?.FindMethod( ".ctor", ctorSignature,
                BindingOptions.DontThrowException ).Method;
        }
    }
}
