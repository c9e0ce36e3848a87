/*
 * Carries the map from fields to dependent property paths from an analyzer through PostSharp
 * serialization, then merges it into the shared FieldDependenciesMap. The nested Serializer writes
 * and reads that single field. On load, CreateInstance builds an empty instance and
 * DeserializeFields fills it. Deserialize then hands the map to FieldDependenciesMap.AddValues and
 * clears the field.
 */
using PostSharp.Reflection;
using PostSharp.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    [Serializer(typeof(Serializer))]
    internal class InpcSerializationStore
    {
        private Dictionary<DeclarationIdentifier, List<PropertyPath>> fieldDependentProperties;

        public Dictionary<DeclarationIdentifier, List<PropertyPath>> FieldDependentProperties { get { return fieldDependentProperties; } }

        internal InpcSerializationStore(PropertiesDependenciesAnalyzer analyzer)
        {
            // A null analyzer leaves the map null, which is stored as null and makes Deserialize a
            // no-op.
            if (analyzer != null)
            {
                // Each value element is wrapped in a new PropertyPath, so the store does not share
                // path objects with the analyzer.
                fieldDependentProperties = analyzer.FieldDependentProperties.ToDictionary(kvp => kvp.Key,
                    kvp => kvp.Value.Select(x => new PropertyPath(x)).ToList());
            }
        }


        public void Deserialize()
        {
            DeserializeFieldDependentProperties();
        }

        private void DeserializeFieldDependentProperties()
        {
            var data = fieldDependentProperties;
            if (data == null)
            {
                return;
            }
            FieldDependenciesMap.AddValues(data);
            // Clearing the field makes any repeated Deserialize call return early instead of
            // merging again.
            fieldDependentProperties = null;
        }

        /// <summary>
        /// Used only by CreateInstance; the field stays null until DeserializeFields assigns it.
        /// </summary>
        protected InpcSerializationStore(PortableFormatterConstructorContext context)
        {

        }


        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {
            }

            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                IArgumentsWriter initializationArguments)
            {
                var o = (InpcSerializationStore) obj;
                // The key "fieldDependentProperties" must match the one read in DeserializeFields,
                // or the map comes back null.
                initializationArguments.SetValue("fieldDependentProperties", o.fieldDependentProperties, "PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis.InpcSerializationStore");
            }


            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var o = (InpcSerializationStore) obj;
                o.fieldDependentProperties = initializationArguments.GetValue<Dictionary<DeclarationIdentifier, List<PropertyPath>>>("fieldDependentProperties", "PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis.InpcSerializationStore");
            }

            public override object CreateInstance(System.Type type, IArgumentsReader constructorArguments)
            {
                // The cast picks the protected constructor, because a bare null would be ambiguous
                // between the two constructors.
                return new InpcSerializationStore((PortableFormatterConstructorContext) null);
            }


        }
    }
}
