/*
 * Attaches and removes the aggregation advice on dynamically advisable collections, dictionaries
 * and hash sets, and looks up the Aggregatable aspect on a type. The object-typed Advice and
 * Unadvise entry points test the object against the three advisable interfaces in a fixed order
 * and forward to the matching typed overload. Each typed Advice overload gets a shared advice
 * factory from SingletonManager, closed over the container's item type or key and value types. It
 * builds a payload whose Default items relationship is resolved against the item or value type. It
 * then registers a creator under the open generic advice type, which is also the key Unadvise uses
 * to remove it.
 */
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model.Advices;
using System;
using System.Globalization;
using System.Linq;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Static methods for use with aggregatable collections and dictionaries.
    /// </summary>
    public static class AggregatableServices
    {
        /// <summary>
        /// Advises the specified dynamically-advisable object to build the parent-child hierarchy
        /// when children are being added or removed.
        /// </summary>
        /// <param name="obj">An <see cref="IDynamicallyAdvisableCollection"/>, an <see cref="IDynamicallyAdvisableDictionary"/> or an <see cref="IDynamicallyAdvisableHashSet"/>.</param>
        /// <param name="relationshipInfo">Relationship of items to the parent object.</param>
        /// <param name="required"><c>true</c> when <paramref name="obj"/> is required to be a dynamically
        /// advisable object of a supported type.</param>
        /// <returns><c>true</c> on success; <c>false</c> if <paramref name="required"/> is <c>false</c> and
        /// the passed object is not a dynamically-advisable collection, dictionary or hash set.</returns>
        public static bool Advice(object obj, RelationshipInfo relationshipInfo, bool required = true)
        {
            // The order of these checks picks the overload when an object implements more than one
            // interface: collection wins over dictionary, and dictionary wins over hash set.
            var collection = obj as IDynamicallyAdvisableCollection;
            if (collection != null)
                return Advice(collection, relationshipInfo);
            var dictionary = obj as IDynamicallyAdvisableDictionary;
            if (dictionary != null)
                return Advice(dictionary, relationshipInfo);
            var hashSet = obj as IDynamicallyAdvisableHashSet;
            if (hashSet != null)
                return Advice(hashSet, relationshipInfo);

            // With required set to false, an unsupported object yields false instead of an
            // exception. This includes null, because every as-cast above fails on null.
            if (required)
                throw new InvalidOperationException("The object does not implement IAggregatable and is not an AdvisableCollection or AdvisableDictionary.");
            return false;
        }

        /// <summary>
        /// Shorthand that fixes the container's own relationship to Child. For example,
        /// RelationshipKind.Default here becomes Default items with a Child relationship, and
        /// ResolveDefaults settles the Default items later.
        /// </summary>
        public static bool Advice(object obj, RelationshipKind itemsRelationship, bool required = true)
        {
            return Advice(obj, new RelationshipInfo(itemsRelationship, RelationshipKind.Child), required);
        }

        /// <summary>
        /// Removes the dynamically-advisable aggregation behavior from the specified object.
        /// </summary>
        /// <param name="obj">Dynamically advisable collection or dictionary.</param>
        /// <returns><c>true</c> on success.</returns>
        public static bool Unadvise(object obj)
        {
            var collection = obj as IDynamicallyAdvisableCollection;
            if (collection != null)
                return Unadvise(collection);

            var dictionary = obj as IDynamicallyAdvisableDictionary;
            if (dictionary != null)
                return Unadvise(dictionary);

            var hashSet = obj as IDynamicallyAdvisableHashSet;
            if (hashSet != null)
                return Unadvise(hashSet);

            // Unlike Advice, this has no non-throwing mode, so null or an unsupported object
            // always ends here.
            throw new ArgumentOutOfRangeException("obj", "The object is not an AdvisableCollection or AdvisableDictionary.");
        }

        internal static bool Unadvise(IDynamicallyAdvisableCollection obj)
        {
            // The open generic type passed here must be the same key that the matching Advice
            // overload registered with, or the advice is not found.
            return obj.Unadvise(typeof(AggregatableCollectionAdvice<>));
        }

        internal static bool Unadvise(IDynamicallyAdvisableDictionary obj)
        {
            return obj.Unadvise(typeof(AggregatableDictionaryAdvice<,>));
        }

        internal static bool Unadvise(IDynamicallyAdvisableHashSet obj)
        {
            return obj.Unadvise(typeof(AggregatableHashSetAdvice<>));
        }

        internal static bool Advice(IDynamicallyAdvisableCollection dynamicallyAdvisable, RelationshipInfo relationshipInfo)
        {
            // A null impl and a null state leave the payload's aggregatable implementation fields
            // empty, so only the relationship info is supplied.
            return Advice(dynamicallyAdvisable, relationshipInfo, null, null);
        }

        internal static bool Advice(IDynamicallyAdvisableCollection dynamicallyAdvisable,
                                    RelationshipInfo relationshipInfo,
                                    IAggregatableImpl impl,
                                    object implementorState)
        {
            // SingletonManager caches one factory per closed factory type, so all collections with
            // the same item type share one factory instance.
            var factory = (ICollectionDynamicAdviceFactory<AggregatableAdvicePayload>)SingletonManager.GetInstance(typeof(AggregatableCollectionAdvice<>.Factory).MakeGenericType(dynamicallyAdvisable.ItemType));
            // ResolveDefaults replaces a Default items relationship with Child when the item type
            // is IAggregatable or IDynamicallyAdvisable, and with Reference otherwise, so the
            // payload never carries Default items.
            var payload = new AggregatableAdvicePayload
            {
                RelationshipInfo = relationshipInfo.ResolveDefaults(dynamicallyAdvisable.ItemType),
                AggregatableImpl = impl,
                AggregatableImplementorState = implementorState
            };
            // The advice instance is produced through this lambda, which captures the factory and
            // payload built above. Whatever Advise returns is passed through as this method's
            // result.
            return dynamicallyAdvisable.Advise(
                typeof(AggregatableCollectionAdvice<>),
                _ => factory.Create(dynamicallyAdvisable, payload));
        }

        internal static bool Advice(IDynamicallyAdvisableDictionary dynamicallyAdvisable, RelationshipInfo relationshipInfo)
        {
            return Advice(dynamicallyAdvisable, relationshipInfo, null, null);
        }

        internal static bool Advice(IDynamicallyAdvisableDictionary dynamicallyAdvisable,
                                    RelationshipInfo relationshipInfo,
                                    IAggregatableImpl impl,
                                    object implementorState)
        {
            // Both the key and value types are needed to close the factory type, but only the
            // value type is used below to resolve a Default items relationship.
            var factoryType = typeof(AggregatableDictionaryAdvice<,>.Factory).MakeGenericType(dynamicallyAdvisable.KeyType, dynamicallyAdvisable.ValueType);
            var factory = (IDictionaryDynamicAdviceFactory<AggregatableAdvicePayload>)SingletonManager.GetInstance(factoryType);
            var payload = new AggregatableAdvicePayload
            {
                RelationshipInfo = relationshipInfo.ResolveDefaults(dynamicallyAdvisable.ValueType),
                AggregatableImpl = impl,
                AggregatableImplementorState = implementorState
            };
            return dynamicallyAdvisable.Advise(
                typeof(AggregatableDictionaryAdvice<,>),
                _ => factory.Create(dynamicallyAdvisable, payload));
        }

        internal static bool Advice(IDynamicallyAdvisableHashSet dynamicallyAdvisable, RelationshipInfo relationshipInfo)
        {
            return Advice(dynamicallyAdvisable, relationshipInfo, null, null);
        }

        internal static bool Advice(IDynamicallyAdvisableHashSet dynamicallyAdvisable,
                                    RelationshipInfo relationshipInfo,
                                    IAggregatableImpl impl,
                                    object implementorState)
        {
            // Same pattern as the collection overload, using the hash set's item type for both the
            // factory and the default relationship.
            var factory = (IHashSetDynamicAdviceFactory<AggregatableAdvicePayload>)SingletonManager.GetInstance(typeof(AggregatableHashSetAdvice<>.Factory).MakeGenericType(dynamicallyAdvisable.ItemType));
            var payload = new AggregatableAdvicePayload
            {
                RelationshipInfo = relationshipInfo.ResolveDefaults(dynamicallyAdvisable.ItemType),
                AggregatableImpl = impl,
                AggregatableImplementorState = implementorState
            };
            return dynamicallyAdvisable.Advise(
                typeof(AggregatableHashSetAdvice<>),
                _ => factory.Create(dynamicallyAdvisable, payload));
        }

        /// <summary>
        /// Looks up the type's aspect instances in the current project's aspect repository service
        /// and returns the one whose aspect is an AggregatableAttribute.
        /// </summary>
        public static AggregatableAttribute GetAggregatableAspect(Type type, bool throwing = true)
        {
            PostSharp.Aspects.IAspectInstance aggregatableAttribute;
            try
            {
                aggregatableAttribute = PostSharp.Extensibility.PostSharpEnvironment.CurrentProject.GetService<PostSharp.Aspects.IAspectRepositoryService>()
                    .GetAspectInstances(type)
                    .SingleOrDefault(aspectInstance => aspectInstance.Aspect is AggregatableAttribute);
            }
            catch (InvalidOperationException ex)
            {
                // SingleOrDefault throws InvalidOperationException when more than one aspect
                // instance matches. That exception is wrapped in an assertion failure that names
                // the type.
                throw new PostSharp.Patterns.AssertionFailedException(
                    string.Format(CultureInfo.InvariantCulture, "Error while finding aggregatable aspect on type {0}.", type),
                    ex);
            }

            if (aggregatableAttribute == null)
            {
                // When no matching aspect exists, throwing chooses between an assertion failure
                // and a null result.
                if (throwing)
                {
                    throw new PostSharp.Patterns.AssertionFailedException("No AggregatableAttribute found.");
                }
                else
                {
                    return null;
                }
            }

            return (AggregatableAttribute)aggregatableAttribute.Aspect;
        }
    }
}
