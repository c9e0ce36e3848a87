/*
 * Picks serializer factories at build time as one link in a chain of providers. If the parent
 * plug-in lists a type as serializable, a shared factory is returned: one for value types and one
 * for reference types. Any other type is passed on to the next provider, and null is returned when
 * there is no next provider. Each factory hands this provider to the serializers it creates, so
 * base types are checked against the same chain when fields are walked.
 */
using System;
using System.Reflection;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using Message = PostSharp.Extensibility.Message;

namespace PostSharp.Sdk.Serialization
{
  internal class BuildTimeSerializerProvider : ISerializerFactoryProvider
  {
    private readonly PortableSerializerPlugIn parent;
    private readonly ISerializerFactoryProvider nextProvider;
    private readonly ActivatorProvider activatorProvider;
    private readonly ISerializerFactory referenceTypeSerializerFactory;
    private readonly ISerializerFactory valueTypeSerializerFactory;

    public BuildTimeSerializerProvider( ISerializerFactoryProvider nextProvider, PortableSerializerPlugIn parent, ActivatorProvider activatorProvider )
    {
      this.activatorProvider = activatorProvider;
      this.nextProvider = nextProvider;
      this.parent = parent;
      // Both factories are created once here and reused for every type this provider accepts.
      this.referenceTypeSerializerFactory = new BuildTimeReferenceTypeSerializerFactory( this );
      this.valueTypeSerializerFactory = new BuildTimeValueTypeSerializerFactory(this);
    }

    public ActivatorProvider ActivatorProvider
    {
      get
      { 
        return this.activatorProvider;
      }
    }

    public Type GetSurrogateType( Type objectType )
    {
      return null;
    }

    ISerializerFactory ISerializerFactoryProvider.GetSerializerFactory( Type objectType )
    {
      if ( this.parent.ContainsSerializableType( objectType ) )
      {
        // For example, a struct gets the value-type factory, which makes its fields constructor
        // arguments, and a class gets the reference-type factory.
        return objectType.IsValueType ? this.valueTypeSerializerFactory : this.referenceTypeSerializerFactory;
      }
      else
      {
        if (nextProvider != null)
        {
          // IsAssignableFrom matches FieldInfo and any subclass of it. The error is only written,
          // and the lookup still goes on to the next provider.
          if (typeof(FieldInfo).IsAssignableFrom(objectType))
          {
            Message.Write(
              MessageLocation.Of(PostSharpEnvironment.CurrentProject.TargetAssembly),
              SeverityType.Error,
              "LA0111",
              "Cannot serialize a FieldInfo into an aspect because a field can be transformed into a property by the weaver. Use a LocationInfo instead.");
          }

          return this.nextProvider.GetSerializerFactory(objectType);
        }
        else
        {
          // Returns null at the end of the chain, which tells the caller that no serializer exists
          // for the type.
          return null;
        }
      }
    }

    ISerializerFactoryProvider ISerializerFactoryProvider.NextProvider
    {
      get
      { 
        return this.nextProvider;
      }
    }

    private class BuildTimeReferenceTypeSerializerFactory : ISerializerFactory
    {
      private readonly BuildTimeSerializerProvider parentProvider;

      public BuildTimeReferenceTypeSerializerFactory ( BuildTimeSerializerProvider parentProvider )
      {
        this.parentProvider = parentProvider;    
      }

      /// <summary>
      /// The object type is not used here, and each call creates a new serializer.
      /// </summary>
      public ISerializer CreateSerializer (Type objectType)
      {
        return new BuildTimeReferenceTypeSerializer( this.parentProvider, this.parentProvider.activatorProvider );      
      }
    }

    private class BuildTimeValueTypeSerializerFactory : ISerializerFactory
    {
      private readonly BuildTimeSerializerProvider parentProvider;

      public BuildTimeValueTypeSerializerFactory(BuildTimeSerializerProvider parentProvider)
      {
        this.parentProvider = parentProvider;
      }

      public ISerializer CreateSerializer(Type objectType)
      {
        return new BuildTimeValueTypeSerializer(this.parentProvider, this.parentProvider.activatorProvider);
      }
    }
  }
}
