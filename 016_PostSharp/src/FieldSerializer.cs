/*
 * Writes an object's instance fields through an argument writer, one inheritance level at a time.
 * Starting from the runtime type, each level writes only its own declared fields, skipping
 * delegate-typed fields and fields marked with PNonSerializedAttribute, and tags each value with
 * that level's type name. It then moves on to the base type for as long as the factory provider
 * still has a serializer factory for it.
 */
using System;
using System.Linq;
using System.Reflection;
using PostSharp.Serialization;

sealed class FieldSerializer : ISerializer
{
    private readonly ISerializerFactoryProvider provider;
    private readonly ActivatorProvider activatorProvider;

    public FieldSerializer( ISerializerFactoryProvider provider, ActivatorProvider activatorProvider )
    {
        this.provider = provider;
        this.activatorProvider = activatorProvider;
    }

    #region Implementation of ISerializer

    public object Convert( object value, Type convertTo )
    {
        return value;
    }

    public object CreateInstance( Type declaringType, IArgumentsReader reader )
    {
        throw new NotSupportedException();
    }

    public void DeserializeFields( ref object value, IArgumentsReader reader )
    {
        throw new NotSupportedException();
    }

    public void SerializeObject( object value, IArgumentsWriter writer, IArgumentsWriter parentWriter )
    {
        // Uses the runtime type rather than the declared one; a null value throws
        // NullReferenceException here.
        Type originalType = value.GetType();
        this.SerializeObject(value, originalType, parentWriter);
    }

    private void SerializeObject(object value, Type type, IArgumentsWriter parentWriter)
    {
        // Nested type names such as Outer+Inner become Outer.Inner, so fields of different
        // hierarchy levels carry distinct tags.
        string assemblyQualifiedName = type.FullName.Replace( '+', '.' );


        const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		foreach ( var field in type.GetFields( bindingFlags ) )
		{
			if ( typeof(Delegate).IsAssignableFrom( field.FieldType ) )
			{
				continue;
			}

			// Don't serialize non serialized fields.
			var attributes = field.GetCustomAttributesData();
			if ( attributes.Any( attribute => attribute.Constructor.DeclaringType.FullName == typeof (PNonSerializedAttribute).FullName ) )
			{
				continue;
			}

			var fieldValue = field.GetValue( value );
			parentWriter.SetValue( field.Name, fieldValue, assemblyQualifiedName );
		}

		// A generic base is looked up by its definition, so Base<int> is checked as Base<>. The
		// recursion stops at a null BaseType or at a base for which the provider returns no
		// factory.
		var baseType = type.BaseType;
		if ( baseType != null )
		{

			Type genericTypeDefinition = baseType;
			if ( baseType.IsGenericType )
			{
				genericTypeDefinition = baseType.GetGenericTypeDefinition();
			}

			if ( this.provider.GetSerializerFactory( genericTypeDefinition ) != null )
			{
				// The base type should be serialized.
				SerializeObject( value, baseType, parentWriter );
			}
		}
    }

    public bool IsTwoPhase
    {
        get { return false; }
    }


	#endregion
}
