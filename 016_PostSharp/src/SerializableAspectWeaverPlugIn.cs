/*
 * Binds the [PSerializable] attribute to its weaver and serves as the factory for build-time
 * serializer lookup. It also keeps the set of types passed to RegisterSerializableType, which
 * ContainsSerializableType checks.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Serialization;
using PostSharp.Extensibility;


sealed class SerializableAspectWeaverPlugIn : AspectWeaverPlugIn, IBuildTimeSerializerLocatorFactory
{
    readonly ActivatorProvider defaultActivatorFactory = new ActivatorProvider();
    /// <summary>
    /// A set, so registering the same type twice keeps one entry.
    /// </summary>
    readonly HashSet<Type> replacedSerializationInfoTypes = new HashSet<Type>();

    public SerializableAspectWeaverPlugIn()
      : base(101)
    {
    }

    protected override void Initialize()
    {
        this.BindAspectWeaver<PSerializableAttribute,SerializableAspectWeaver>();
        base.Initialize();
    }

    /// <summary>
    /// Each call wraps the previous provider in a new SerializerFactoryProvider, which shares this
    /// plug-in and its single ActivatorProvider.
    /// </summary>
    ISerializerFactoryProvider IBuildTimeSerializerLocatorFactory.Create(ISerializerFactoryProvider previous)
    {
        return new SerializerFactoryProvider(previous, this, this.defaultActivatorFactory);
    }

    public bool ContainsSerializableType(Type type)
    {
        return this.replacedSerializationInfoTypes.Contains(type);
    }

    public void RegisterSerializableType(Type type)
    {
        this.replacedSerializationInfoTypes.Add(type);
    }
}
