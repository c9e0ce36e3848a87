#region Using directives

using System.Reflection;
using JetBrains.Annotations;
using PostSharp;
using PostSharp.CodeModel;
using PostSharp.CodeModel.Collections;
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Extensibility.CodeModel;
using PostSharp.Metadata;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CrossPlatform;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Settings;
using PostSharp.Sdk.CodeModel.Error;

#endregion

namespace PostSharp.Sdk.CodeModel.Binding;

/// <summary>
/// A <see cref="BindingContextImpl"/> is an object that provides mapping between two sets of assemblies
/// (the <b>source context</b> and the <b>target context</b>) as well as information about resolving assemblies
/// and types.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal abstract class BindingContextImpl
{
    /// <summary>
    /// Determines the type in the target context best corresponding to a given type in the source context.
    /// </summary>
    /// <param name="typeName">Assembly-qualified type name in the source context.</param>
    /// <returns>Corresponding assembly-qualified type name in the target context.</returns>
    public abstract AssemblyQualifiedTypeName MapType( AssemblyQualifiedTypeName typeName, BindingOptions bindingOptions = BindingOptions.Default );

    protected BindingContextImpl( BindingContext bindingContext, PlatformInfo targetPlatform, BindingContextConfiguration configuration )
    {
        this.BindingContext = bindingContext;
        this.Configuration = configuration;
        this.TargetPlatform = targetPlatform;
    }

    public PlatformInfo TargetPlatform { get; }

    public BindingContextConfiguration Configuration { get; }

    public virtual IAssemblyName ResolveAssembly(IAssemblyName assembly)
    {
        return this.AssemblyMapper.ResolveAssembly(assembly);
    }

    public BindingContext BindingContext { get; }

    public AssemblyMapper AssemblyMapper { get; protected set; }

    public AssemblyLocator AssemblyLocator { get; protected set; }
}
