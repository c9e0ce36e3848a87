/*
 * Carries the field-to-dependent-properties map built by a PropertiesDependenciesAnalyzer through
 * PostSharp serialization and merges it into the static
 * FieldDependenciesMap.FieldDependentProperties when Deserialize is called. The public constructor
 * copies the analyzer's map, and the nested Serializer writes and restores that single field. The
 * protected constructor is used on the reading side, where DeserializeFields then fills the field.
 * Deserialize merges the restored map into the static one and then clears the field.
 */
namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PostSharp.Reflection;
    using PostSharp.Serialization;

    [Serializer(typeof(Serializer))]
    internal class InpcSerializationStore // Serializes FieldDependenciesMap
    {
        private Dictionary<DeclarationIdentifier, List<PropertyPath>> fieldDependentProperties;

        internal InpcSerializationStore(PropertiesDependenciesAnalyzer analyzer)
        {
            if (analyzer != null)
            {
                // Each value element is wrapped in a new PropertyPath, and the lists are fresh
                // copies. If the analyzer is null, the field stays null and Deserialize does
                // nothing.
                this.fieldDependentProperties = analyzer.FieldDependentProperties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(x => new PropertyPath(x)).ToList());
            }
        }

        public void Deserialize()
        {
            this.DeserializeFieldDependentProperties();
        }

        private void DeserializeFieldDependentProperties()
        {
            var serializedDependencyMap = this.fieldDependentProperties;
            if (serializedDependencyMap == null)
            {
                return;
            }

            if (FieldDependenciesMap.FieldDependentProperties == null)
            {
                // The copy constructor copies only the entries, so the static map shares the
                // deserialized lists rather than cloning them.
                FieldDependenciesMap.FieldDependentProperties = new Dictionary<DeclarationIdentifier, List<PropertyPath>>(serializedDependencyMap);
            }
            else
            {
                foreach (var dependency in serializedDependencyMap)
                {
                    // Keys already present win. A later store's list for the same key is ignored,
                    // not appended.
                    if (!FieldDependenciesMap.FieldDependentProperties.ContainsKey(dependency.Key))
                    {
                        FieldDependenciesMap.FieldDependentProperties.Add(dependency.Key, dependency.Value);
                    }
                }
            }

            // Clearing the field makes any further Deserialize call return at the null check.
            this.fieldDependentProperties = null;
        }

        #region Serializer

#pragma warning disable 628
        /// <summary>
        /// Leaves the map null; DeserializeFields sets it after CreateInstance returns.
        /// </summary>
        protected InpcSerializationStore(PortableFormatterConstructorContext context)
        {
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var store = (InpcSerializationStore) obj;
                // The map goes only into initialization arguments, so CreateInstance has no
                // constructor arguments to read.
                initializationArguments.SetValue("fieldDependentProperties", store.fieldDependentProperties, "PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis.InpcSerializationStore");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var dependenciesMap = (InpcSerializationStore) obj;
                dependenciesMap.fieldDependentProperties = initializationArguments.GetValue<Dictionary<DeclarationIdentifier, List<PropertyPath>>>("fieldDependentProperties", "PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis.InpcSerializationStore");
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new InpcSerializationStore((PortableFormatterConstructorContext) null);
            }
        }
#pragma warning restore 628

        #endregion
    }
}
