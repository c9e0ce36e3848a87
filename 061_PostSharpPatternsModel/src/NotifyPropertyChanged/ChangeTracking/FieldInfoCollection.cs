/*
 * Collects, for one type, the fields that its change-notifying properties read, keyed by name and
 * each paired with a getter for reading values. The public constructor runs at build time: it
 * takes fields named in explicit dependencies and fields that property getters access whose types
 * fit the property type. The custom serializer carries the name map, the per-closed-type cache and
 * the generic-definition flag to runtime. For a generic type definition, CreateFromPrototype
 * builds and caches a name map for each closed runtime type; otherwise it hands back the prototype
 * itself.
 */
using PostSharp.Patterns.Model.Common;
using PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis;
using PostSharp.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    [Serializer(typeof(FieldInfoCollection.Serializer))]
    internal sealed class FieldInfoCollection
    {
        /// <summary>
        /// Maps member name to its getter; the first member added under a name wins.
        /// </summary>
        private Dictionary<string, FieldInfoWithCompiledGetter> fieldInfos;
        /// <summary>
        /// Created only when the build-time type is a generic type definition, and it lives only on
        /// the prototype, caching one map per closed runtime type.
        /// </summary>
        private Dictionary<Type, Dictionary<string, FieldInfoWithCompiledGetter>> fieldInfosForClosedGenericTypes;
        private bool buildtimeTypeIsGenericTypeDefinition;

        /// <summary>
        /// Not serialized, so it is null after deserialization; only Add, called from the
        /// build-time constructor, uses it.
        /// </summary>
        [PNonSerialized] private readonly Type buildtimeType;

        public FieldInfoCollection(
            Type buildtimeType,
            Dictionary<MethodBase, IList<FieldInfo>> methodFieldDependencies,
            ExplicitDependencyMap dependencyMap)
        {
            this.buildtimeType = buildtimeType;
            // Stored so that CreateFromPrototype can tell whether per-type rebinding is needed
            // after deserialization, since buildtimeType itself is not carried over.
            this.buildtimeTypeIsGenericTypeDefinition = buildtimeType.IsGenericTypeDefinition;
            this.fieldInfos = new Dictionary<string, FieldInfoWithCompiledGetter>();

            if (buildtimeType.IsGenericTypeDefinition)
            {
                this.fieldInfosForClosedGenericTypes = new Dictionary<Type, Dictionary<string, FieldInfoWithCompiledGetter>>();
            }

            // Only public instance properties declared on this type are considered, minus those
            // that InpcMemberAnalysis marks as ignored.
            var inpcProperties =
                buildtimeType.GetProperties(BindingFlagsSet.PublicInstanceDeclared)
                             .Where(p => !InpcMemberAnalysis.IsInpcIgnoredProperty(p))
                             .ToList();

            var explicitlyDefinedDependentFields = inpcProperties
                .SelectMany(p => dependencyMap.GetPropertyDependencies(p.Name)
                                              .SelectMany(d => d.Dependencies));

            // A dependency path such as "a.b" contributes only its first segment, field a; a name
            // that matches no field makes GetField return null, which Add skips.
            foreach (string field in explicitlyDefinedDependentFields)
            {
                this.Add(buildtimeType.GetField(field.Split('.')[0],
                                     BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
            }

            foreach (PropertyInfo propertyInfo in inpcProperties)
            {
                IList<FieldInfo> fieldInfosForProperty;
                // The getter is fetched including non-public ones, so a property with a private
                // getter can still match a key in the access map.
                if (methodFieldDependencies.TryGetValue(propertyInfo.GetGetMethod(true), out fieldInfosForProperty))
                {
                    // Keeps only fields whose value could be the property's value; for example, an
                    // object property keeps a string field but an int property drops it.
                    var typeMatchingFieldInfos = fieldInfosForProperty
                        .Where(f => propertyInfo.PropertyType.IsAssignableFrom(f.FieldType))
                        .Distinct()
                        .ToList();
                    foreach (FieldInfo fieldInfo in typeMatchingFieldInfos)
                    {
                        this.Add(fieldInfo);
                    }
                }
            }
        }


        /// <summary>
        /// Used by CreateFromPrototype; buildtimeType stays null and the closed-type cache is
        /// absent on such instances.
        /// </summary>
        private FieldInfoCollection(Dictionary<string, FieldInfoWithCompiledGetter> runtimeFieldInfos)
        {
            this.fieldInfos = runtimeFieldInfos;
        }


        /// <summary>
        /// Empty constructor for the serializer; every field is filled afterwards by
        /// DeserializeFields.
        /// </summary>
        private FieldInfoCollection(PortableFormatterConstructorContext context)
        {
        }


        public IEnumerable<FieldInfoWithCompiledGetter> AllFields
        {
            get { return this.fieldInfos.Values; }
        }


        private void Add(FieldInfo field)
        {
            if (field != null && !this.fieldInfos.ContainsKey(field.Name))
            {
                this.fieldInfos.Add(field.Name, new FieldInfoWithCompiledGetter(field, this.buildtimeType));
            }
        }


        /// <summary>
        /// Throws KeyNotFoundException for a name that was not collected.
        /// </summary>
        public object GetFieldValue(string fieldName, object instance)
        {
            return this.fieldInfos[fieldName].GetValue(instance);
        }


        /// <summary>
        /// Initializes the current object at runtime (the instance was built at buildt time).
        /// </summary>
        public void RuntimeInitialize()
        {
            foreach (FieldInfoWithCompiledGetter fieldInfo in this.fieldInfos.Values)
            {
                fieldInfo.RuntimeInitialize();
            }
        }


        /// <summary>
        /// Returns the prototype itself for a non-generic build-time type, so callers must not
        /// assume they get a distinct instance.
        /// </summary>
        public static FieldInfoCollection CreateFromPrototype(FieldInfoCollection prototype, Type runtimeType)
        {
            if (!prototype.buildtimeTypeIsGenericTypeDefinition)
            {
                return prototype;
            }

            // The cache is filled on the first request for a runtime type; later requests for the
            // same closed type reuse those getters but wrap them in a new collection.
            var newFieldInfos = prototype.fieldInfosForClosedGenericTypes.GetOrCreate(runtimeType, () =>
                {
                    var result = new Dictionary<string, FieldInfoWithCompiledGetter>();

                    // Rebinds each collected name to the closed type's own field, so the getter
                    // targets the closed type rather than the generic definition.
                    foreach (
                        var field in
                            runtimeType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(
                                f => prototype.fieldInfos.ContainsKey(f.Name)))
                    {
                        var fi = new FieldInfoWithCompiledGetter(field, runtimeType);
                        fi.RuntimeInitialize();
                        result.Add(field.Name, fi);
                    }
                    // Properties whose names match a collected entry are mapped too, through the
                    // property overload of the getter wrapper.
                    foreach (
                        var pr in
                            runtimeType.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(f =>
                                prototype.fieldInfos.ContainsKey(f.Name)))
                    {
                        var fi = new FieldInfoWithCompiledGetter(pr, runtimeType);
                        fi.RuntimeInitialize();
                        result.Add(pr.Name, fi);
                    }

                    return result;
                });

            return new FieldInfoCollection(newFieldInfos);
        }

        #region Custom serializer

        public class Serializer : ReferenceTypeSerializer
        {
            /// <summary>
            /// Passed as the scope with every key, so SerializeObject and DeserializeFields must
            /// use this same value for the stored values to be found again.
            /// </summary>
            private const string scope = "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.FieldInfoCollection";

            public override void SerializeObject(
              Object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                FieldInfoCollection target = (FieldInfoCollection)obj;
                // Everything goes into the initialization arguments and none into the constructor
                // arguments, because CreateInstance needs nothing to build the object.
                initializationArguments.SetValue("fieldInfos", target.fieldInfos, scope);
                initializationArguments.SetValue("fieldInfosForClosedGenericTypes", target.fieldInfosForClosedGenericTypes, scope);
                initializationArguments.SetValue("buildtimeTypeIsGenericTypeDefinition", target.buildtimeTypeIsGenericTypeDefinition, scope);
            }

            public override void DeserializeFields(Object obj, IArgumentsReader initializationArguments)
            {
                FieldInfoCollection target = (FieldInfoCollection)obj;
                target.fieldInfos = initializationArguments.GetValue<Dictionary<string, FieldInfoWithCompiledGetter>>("fieldInfos", scope);
                target.fieldInfosForClosedGenericTypes = initializationArguments.GetValue<Dictionary<Type, Dictionary<string, FieldInfoWithCompiledGetter>>>("fieldInfosForClosedGenericTypes", scope);
                target.buildtimeTypeIsGenericTypeDefinition = initializationArguments.GetValue<bool>("buildtimeTypeIsGenericTypeDefinition", scope);
            }

            public override Object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new FieldInfoCollection((PortableFormatterConstructorContext)null);
            }
        }

        #endregion
    }
}
