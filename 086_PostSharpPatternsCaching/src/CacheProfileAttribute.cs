/*
 * Multicast attribute holding a caching profile name. Its custom serializer rebuilds it at run
 * time: CreateInstance makes an empty instance through the protected constructor, and
 * DeserializeFields then fills ProfileName.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Caching
{
    /// <summary>
    /// An custom attribute which allows to use caching profiles.
    /// </summary>
    [MulticastAttributeUsage]
    [Serializer(typeof(CacheProfileAttribute.Serializer))]
    public sealed class CacheProfileAttribute : MulticastAttribute
    {
        public string ProfileName { get; private set; }

        public CacheProfileAttribute(string profileName)
        {
            this.ProfileName = profileName;
        }

        /// <summary>
        /// Used only by the serializer's CreateInstance. ProfileName stays null until
        /// DeserializeFields sets it.
        /// </summary>
        protected CacheProfileAttribute(PortableFormatterConstructorContext context)
        {
        }

        /// <summary>
        /// Customized serializer for run-time serialization.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var objTyped = (CacheProfileAttribute)obj;
                // The field-name and type-name strings here must match those read back in
                // DeserializeFields for the profile name to be restored.
                initializationArguments.SetValue("<ProfileName>k__BackingField", objTyped.ProfileName, "PostSharp.Patterns.Caching.CacheProfileAttribute");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var objTyped = (CacheProfileAttribute)obj;
                objTyped.ProfileName = initializationArguments.GetValue<string>("<ProfileName>k__BackingField", "PostSharp.Patterns.Caching.CacheProfileAttribute");
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                var result = new CacheProfileAttribute((PortableFormatterConstructorContext)null);
                return (object)result;
            }
        }
    }
}
