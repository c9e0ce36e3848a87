using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver;

/// <summary>
/// Information about an instance of an aspect at runtime.
/// </summary>
public sealed class AspectInstanceInfo : IAspectInstance
{
    /// <summary>
    /// Initializes a new <see cref="AspectInstanceInfo"/>.
    /// </summary>
    /// <param name="symAspectInstance">Symbol of the aspect instance.</param>
    /// <param name="target">Target element of the aspect.</param>
    /// <param name="aspect">Instance of the aspect.</param>
    /// <param name="aspectConstruction">Construction of the aspect.</param>
    /// <param name="aspectConfiguration">Configuration of the aspect.</param>
    internal AspectInstanceInfo( SymAspectInstance symAspectInstance, MetadataDeclaration target, IAspect aspect, IAnnotationValue? aspectConstruction, AspectConfiguration? aspectConfiguration )
    {
        this.SymAspectInstance = symAspectInstance;
        this.TargetElement = target;
        this.Aspect = aspect;
        this.AspectConstruction = aspectConstruction;
        this.AspectConfiguration = aspectConfiguration;
    }

    /// <summary>
    /// Gets the symbol of the aspect instance.
    /// </summary>
    public SymAspectInstance SymAspectInstance { get; private set; }

    /// <summary>
    /// Gets the target of the aspect instance.
    /// </summary>
    public MetadataDeclaration TargetElement { get; private set; }

    /// <summary>
    /// Gets the instance of the aspect.
    /// </summary>
    public IAspect Aspect { get; private set; }

    /// <summary>
    /// Gets the construction of the aspect.
    /// </summary>
    public IAnnotationValue AspectConstruction { get; private set; }

    /// <summary>
    /// Gets the configuration of the aspect.
    /// </summary>
    public AspectConfiguration AspectConfiguration { get; private set; }

    public ITypeSignature AspectType
    {
        get
        {
            return this.Aspect == null
                ? (ITypeSignature) this.AspectConstruction.Constructor.DeclaringType
                : this.TargetElement.Module.Cache.GetType( this.Aspect.GetType() );
        }
    }

    ObjectConstruction IAspectInstance.AspectConstruction => throw new NotSupportedException();

    Type IAspectInstance.AspectType => this.AspectType.GetSystemType(null, null);

    public bool IsInitialized { get; internal set; }
}
