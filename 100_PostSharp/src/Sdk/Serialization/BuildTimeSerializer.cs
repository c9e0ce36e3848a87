/*
 * Serializes an object at build time by writing the values of its instance fields through an
 * arguments writer, and it cannot deserialize. SerializeFields reads the fields declared on the
 * object's runtime type, then moves up to each base type for as long as the provider returns a
 * serializer factory for that base. The value-type subclass writes the fields into the constructor
 * arguments, and the reference-type subclass writes them into the initialization arguments.
 * Convert returns its input unchanged, and CreateInstance and DeserializeFields throw
 * NotSupportedException.
 */
using System;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using System.Linq;

namespace PostSharp.Sdk.Serialization
{
    /// <summary>
    /// Provides an implementation of <see cref="ISerializer"/> that runs at build time and is based
    /// on the "portable XML" infrastructure.
    /// </summary>
    internal abstract class BuildTimeSerializer : ISerializer
    {
        /// <summary>
        /// Used to decide whether a base type's fields are serialized too; the same provider chain
        /// that chose this serializer is asked about each base type.
        /// </summary>
        private readonly ISerializerFactoryProvider provider;
        private readonly ActivatorProvider activatorProvider;

        /// <inheritdoc />
        public abstract void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments);

        protected BuildTimeSerializer(ISerializerFactoryProvider provider, ActivatorProvider activatorProvider)
        {
            this.provider = provider;
            this.activatorProvider = activatorProvider;
        }

        protected void SerializeFields(object value, Type type, IArgumentsWriter initializationArguments)
        {
            // Every instantiation of a generic type maps to its definition, so List<int> and
            // List<string> both give the name of List`1. Nested-type names such as Outer+Inner
            // become Outer.Inner, and a null FullName gives a null name.
            var declaringType = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            var declaringTypeName = declaringType.FullName?.Replace('+', '.');

            // DeclaredOnly limits each pass to one level of the hierarchy, and the recursion below
            // covers inherited fields. NonPublic makes private fields count as well.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Delegate-typed fields and fields marked PNonSerialized are skipped. The
                // attribute is matched by full name rather than by type identity.
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)
                  || field.GetCustomAttributesData().Any(data => data.Constructor.DeclaringType.FullName == typeof(PNonSerializedAttribute).FullName))
                { 
                    continue;
                }

                var fieldValue = field.GetValue(value);
                // Passing the declaring type name keeps same-named fields apart, such as a private
                // field x declared in both a base class and a derived class.
                initializationArguments.SetValue(field.Name, fieldValue, declaringTypeName);
            }

            var baseType = type.BaseType;
            if (baseType != null)
            {
                // For a base type Base<int>, the lookup key is Base`1, because factories are
                // looked up by generic definition.
                var serializerFactoryFoundKey = baseType;
                if (baseType.IsGenericType)
                {
                    serializerFactoryFoundKey = baseType.GetGenericTypeDefinition();
                }
                // If no factory exists for the base, the walk stops there and fields from that
                // level upward are not written.
                if (provider.GetSerializerFactory(serializerFactoryFoundKey) != null)
                {
                    this.SerializeFields(value, baseType, initializationArguments);
                }
            }
        }

        /// <inheritdoc />
        public object Convert(object value, Type targetType) => value;

        /// <inheritdoc />
        public object CreateInstance(Type type, IArgumentsReader constructorArguments) => throw new NotSupportedException();

        /// <inheritdoc />
        public void DeserializeFields(ref object obj, IArgumentsReader initializationArguments) => throw new NotSupportedException();

        /// <inheritdoc />
        public bool IsTwoPhase => false;
    }

    /// <summary>
    /// Writes the fields as constructor arguments.
    /// </summary>
    internal sealed class BuildTimeValueTypeSerializer : BuildTimeSerializer
    {
        public BuildTimeValueTypeSerializer(ISerializerFactoryProvider provider, ActivatorProvider activatorProvider)
            : base(provider, activatorProvider)
        {
        }

        public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
        {
            var objType = obj.GetType();
            this.SerializeFields(obj, objType, constructorArguments);
        }
    }

    /// <summary>
    /// Writes the fields as initialization arguments.
    /// </summary>
    internal sealed class BuildTimeReferenceTypeSerializer : BuildTimeSerializer
    {
        public BuildTimeReferenceTypeSerializer(ISerializerFactoryProvider provider, ActivatorProvider activatorProvider)
            : base(provider, activatorProvider)
        {
        }

        public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
        {
            var objType = obj.GetType();
            this.SerializeFields(obj, objType, initializationArguments);
        }
    }
}
