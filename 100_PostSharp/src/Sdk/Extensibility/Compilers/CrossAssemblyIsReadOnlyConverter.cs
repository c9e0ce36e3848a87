/*
 * Builds an IsReadOnlyAttribute custom attribute that can be used in a target module. Copy
 * resolves the attribute's parameterless constructor through the module's cache, using
 * GetIsReadOnlyAttributeConstructor, and returns null after warning LA0202 when none is found.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Extensibility.Compilers;

/// <summary>
/// Methods for copying IsReadOnly information from one assembly to another, by copying custom attributes
/// </summary>
internal static class CrossAssemblyIsReadOnlyConverter
{
    private const string isReadOnlyAttributeFullName = "System.Runtime.CompilerServices.IsReadOnlyAttribute";

    public static bool IsReadOnlyAttribute( string attributeName )
    {
        // Exact, case-sensitive match against the full namespace-qualified name.
        return attributeName == isReadOnlyAttributeFullName;
    }

    public static CustomAttributeDeclaration Copy( TypeDefDeclaration targetType )
    {
        var targetConstructor = targetType.Module.Cache.GetModuleItem(GetIsReadOnlyAttributeConstructor);
        if ( targetConstructor == null )
        {
            // Callers must handle the null result.
            AspectWeaverMessageSource.Instance.Write( targetType, SeverityType.Warning, "LA0202", new object[] { targetType } );
            return null;
        }
        CustomAttributeDeclaration result = new(targetConstructor);
        return result;
    }

    private static IMethod GetIsReadOnlyAttributeConstructor( ModuleDeclaration moduleDeclaration )
    {
        var isReadOnlyType = moduleDeclaration.FindType(isReadOnlyAttributeFullName, BindingOptions.DontThrowException);
        if (isReadOnlyType == null)
        {
            // Fallback when the module itself cannot resolve the type: search the assembly that
            // declares CompilerGeneratedAttribute for the same name.
            var compilerGeneratedAttributeType = moduleDeclaration.FindType(typeof(CompilerGeneratedAttribute));
            IAssembly declaringAssembly = compilerGeneratedAttributeType.DeclaringAssembly;
            AssemblyQualifiedTypeName isReadOnlyName = new (isReadOnlyAttributeFullName, declaringAssembly);
            isReadOnlyType = moduleDeclaration.FindType(isReadOnlyName, BindingOptions.DontThrowException);
        }
        // Matches an instance constructor returning void with no parameters.
        var constructorSignature = new MethodSignature(moduleDeclaration, CallingConvention.HasThis, IntrinsicTypeSignature.GetInstance(IntrinsicType.Void, moduleDeclaration), EmptyArray<ITypeSignature>.GetInstance(), 0);
        // Yields null when the type or a matching parameterless constructor is not found.
        return isReadOnlyType?.FindMethod(".ctor", constructorSignature, BindingOptions.DontThrowException).Method; 
    }
}
