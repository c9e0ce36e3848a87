/*
 * Three TypeMapper subclasses fix the source and target contexts: reference to reference,
 * reference to runtime, and runtime to reference. Only the runtime-to-reference mapper changes
 * behavior. It stores the reference platform it is given and resets the source assembly's
 * processor architecture before the shared policy lookup runs.
 */
#region Using directives

using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.Extensibility.Platforms;

#endregion

namespace PostSharp.Sdk.CodeModel.Binding;

internal class ReferenceToReferenceTypeMapper : TypeMapper
{
    public ReferenceToReferenceTypeMapper(
        BindingContextImpl bindingContextImpl,
        TypeMapperConfiguration configuration)
        : base(bindingContextImpl, BindingContext.Reference, BindingContext.Reference, configuration)
    {
    }
}

internal class ReferenceToRuntimeTypeMapper : TypeMapper
{
    public ReferenceToRuntimeTypeMapper(
        BindingContextImpl bindingContextImpl,
        TypeMapperConfiguration configuration)
        : base(bindingContextImpl, BindingContext.Reference, BindingContext.RunTime, configuration)
    {
    }
}

internal class RuntimeToReferenceTypeMapper : TypeMapper
{
    public RuntimeToReferenceTypeMapper(
        ReferenceBindingContextImpl bindingContextImpl,
        TypeMapperConfiguration configuration,
        PlatformInfo referencePlatform)
        : base(bindingContextImpl, BindingContext.RunTime, BindingContext.Reference, configuration)
    {
        this.ReferencePlatform = referencePlatform;
    }

    public PlatformInfo ReferencePlatform { get; }

    protected override AssemblyQualifiedTypeName MapTypeCore( AssemblyQualifiedTypeName sourceType, BindingOptions bindingOptions = BindingOptions.Default )
    {
        // The type name is kept and only the assembly name's processor architecture becomes None.
        // MapType's cache still keys on the original, unmodified name.
        return base.MapTypeCore( new AssemblyQualifiedTypeName( sourceType.TypeName,
                                                                sourceType.AssemblyName.SetProcessorArchitecture(AssemblyProcessorArchitecture.None) ),
                                 bindingOptions );
    }
}
