using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Extensibility.Compilers;

/// <summary>
/// Methods for copying nullability information from one assembly to another, by copying custom attributes
/// </summary>
internal static class CrossAssemblyNullableConverter
{
    /// <summary>
    /// Copies a custom attribute declaration from one assembly to another, updating references to types and methods
    /// </summary>
    /// <returns>A custom attribute declaration that uses references from the searched assembly</returns>
    /// <exception cref="AssertionFailedException"></exception>
    public static CustomAttributeDeclaration Copy(CustomAttributeDeclaration sourceDeclaration, ModuleDeclaration searchedAssembly)
    {
        IMethod targetConstructor = ChooseConstructor(sourceDeclaration.Constructor, searchedAssembly);
        CustomAttributeDeclaration result = new(targetConstructor);

        result.ConstructorArguments.Add(sourceDeclaration.ConstructorArguments[0].Clone(searchedAssembly));

        return result;
    }

    /// <summary>
    /// Chooses a constructor for the custom attribute that can be used in the target assembly, based on the nullability pattern used in the source assembly
    /// </summary>
    private static IMethod ChooseConstructor(IMethod sourceDeclarationConstructor, ModuleDeclaration searchedAssembly)
    {
        var assets = searchedAssembly.Cache.GetModuleItem(module => new Assets(module));

        if (sourceDeclarationConstructor.DeclaringType.Name == "System.Runtime.CompilerServices.NullableContextAttribute")
        {
            // the declaration has [NullableContext(...)], using the single-byte constructor
            return assets.NullableContextConstructor;
        }

        if (sourceDeclarationConstructor.GetParameterType(0).IsIntrinsic(IntrinsicType.Byte))
        {
            // the declaration is [Nullable(...)], but with byte argument, using the single-byte constructor
            return assets.NullableSingleByteConstructor;
        }
        else
        {
            // the declaration is [Nullable(...)], using the byte array constructor
            return assets.NullableByteArrayConstructor;
        }
    }

    /// <summary>
    /// Precached assets for the nullable converter, related to the searched assembly
    /// </summary>
    private class Assets
    {
        public readonly IMethod NullableSingleByteConstructor;
        public readonly IMethod NullableByteArrayConstructor;
        public readonly IMethod NullableContextConstructor;

        public Assets(ModuleDeclaration moduleDeclaration)
        {
            var systemRuntimeAssemblyRef = moduleDeclaration.AssemblyRefs.FirstOrDefault(x => x.ToAssemblyName().Name.ToLowerInvariant() == "system.runtime");

            var nullableAttribute = moduleDeclaration.FindType("System.Runtime.CompilerServices.NullableAttribute", BindingOptions.DontThrowException)
                ?? systemRuntimeAssemblyRef?.GetAssemblyEnvelope().ManifestModule.FindType("System.Runtime.CompilerServices.NullableAttribute", BindingOptions.DontThrowException);
            
            var nullableContextAttribute = moduleDeclaration.FindType("System.Runtime.CompilerServices.NullableContextAttribute", BindingOptions.DontThrowException)
                ?? systemRuntimeAssemblyRef?.GetAssemblyEnvelope().ManifestModule.FindType("System.Runtime.CompilerServices.NullableContextAttribute", BindingOptions.DontThrowException);
            
            if (nullableAttribute == null || nullableContextAttribute == null)
            {
                throw new AssertionFailedException($"Nullable attribute types are not available in '{moduleDeclaration}' or 'System.Runtime'.");
            }

            MethodSignature singleByteSignature = new(moduleDeclaration, CallingConvention.HasThis, IntrinsicTypeSignature.GetInstance(IntrinsicType.Void, moduleDeclaration), new List<ITypeSignature>()
            {
                IntrinsicTypeSignature.GetInstance(IntrinsicType.Byte, moduleDeclaration)
            }, 0);

            MethodSignature byteArraySignature = new(moduleDeclaration, CallingConvention.HasThis, IntrinsicTypeSignature.GetInstance(IntrinsicType.Void, moduleDeclaration), new List<ITypeSignature>()
            {
                new ArrayTypeSignature(IntrinsicTypeSignature.GetInstance(IntrinsicType.Byte, moduleDeclaration))
            }, 0);

            NullableSingleByteConstructor = nullableAttribute?.FindMethod(".ctor", singleByteSignature, BindingOptions.DontThrowException).Method;
            NullableByteArrayConstructor = nullableAttribute?.FindMethod(".ctor", byteArraySignature, BindingOptions.DontThrowException).Method;
            NullableContextConstructor = nullableContextAttribute?.FindMethod(".ctor", singleByteSignature, BindingOptions.DontThrowException).Method;
        }
    }
}
