/*
 * Maps types to names for serialization only, since BindToType throws NotSupportedException. A
 * type that is not exported, and whose assembly's internals cannot be referenced, keeps the
 * default assembly and type names. Every other type is written under the "<md>" assembly marker,
 * with its type name being the emitter's metadata index in lowercase hexadecimal. The provider
 * creates a new binder for each emitter it is given.
 */
using System.Runtime.Serialization;
using System.Reflection;
using PostSharp.Reflection;
using System;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using System.Globalization;

namespace PostSharp.Sdk.Serialization
{
  internal class MetadataBasedSerializationBinder : SerializationBinder
  {
    private readonly IMetadataEmitter emitter;

    public MetadataBasedSerializationBinder( IMetadataEmitter emitter )
    {
      this.emitter = emitter;
    }

    public override Type BindToType( string assemblyName, string typeName )
    {
      throw new NotSupportedException();
    }

    public override void BindToName( Type serializedType, out string assemblyName, out string typeName )
    {
      // The default naming applies only when both tests fail: the type is not exported and its
      // internals cannot be referenced.
      if (!ReflectionHelper.IsExported(serializedType) && !ReflectionHelper.CanInternalsBeReferenced(serializedType.Assembly))
      {
        base.BindToName(serializedType, out assemblyName, out typeName);
      }
      else
      {
        assemblyName = "<md>";
        // The "x" format gives lowercase hexadecimal that does not depend on culture, so index 26
        // becomes "1a".
        typeName = this.emitter.GetMetadataIndex(serializedType).ToString("x", CultureInfo.InvariantCulture);
      }
    }
  }

  internal sealed class MetadataBasedSerializationBinderProvider : IMetadataBasedSerializationBinderProvider
  {
    public SerializationBinder GetSerializationBinder( IMetadataEmitter metadataEmitter )
    {
      return new MetadataBasedSerializationBinder( metadataEmitter );
    }
  }
}
