using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using PostSharp.Extensibility;
using System.Globalization;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Patterns.Threading.Primitives;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    ///  Analyzes a class, creates a type adapter for it and caches the resulting type adapter. The
    ///  <see cref="TypeAnalyzer"/> takes into account information coming from the
    ///  <see cref="RegisterTypeAdapterAttribute"/> and <see cref="RegisterFieldRuleAttribute"/>
    ///  attributes, <see cref="ChildAttribute"/> and <see cref="ReferenceAttribute"/> attributes on fields.
    /// </summary>
    [ExplicitCrossPackageInternal]
    class TypeAnalyzer
    {


        static TypeAnalyzer runtimeInstance;

        readonly PortableConcurrentDictionary<Assembly, Assembly> processedAssemblies = new PortableConcurrentDictionary<Assembly, Assembly>();
        readonly PortableConcurrentDictionary<Type, bool> assumedImmutableTypes = new PortableConcurrentDictionary<Type, bool>();
        readonly PortableConcurrentDictionary<string, TypeAdapterFactory> registeredTypeAdapterFactories = new PortableConcurrentDictionary<string, TypeAdapterFactory>( StringComparer.OrdinalIgnoreCase );
        readonly PortableConcurrentDictionary<Type, TypeAdapter> cache = new PortableConcurrentDictionary<Type, TypeAdapter>();
        readonly PortableConcurrentQueue<FieldRule> fieldRules = new PortableConcurrentQueue<FieldRule>();
        readonly IWeavingSymbolsService weavingSymbolService;
        [ThreadStatic] static HashSet<Type> typesBeingAnalyzed;
                

        /// <summary>
        /// Gets the singeton <see cref="TypeAnalyzer"/>.
        /// </summary>
        public static TypeAnalyzer Instance
        {
            get
            {
                 if ( PostSharpEnvironment.IsPostSharpRunning )
                {
                    IStateStore stateStore = PostSharpEnvironment.CurrentProject.StateStore;
                    TypeAnalyzer instance = stateStore.Get<TypeAnalyzer>();
                    if ( instance == null )
                    {
                        instance = stateStore.GetOrAdd( () => new TypeAnalyzer() );
                    }

                    return instance;
                }
                else
                {
                    if ( runtimeInstance == null )
                    {
                        lock ( initializationLock )
                        {
                            if ( runtimeInstance == null )
                            {
                                runtimeInstance = new TypeAnalyzer();
                            }
                        }
                    }

                    return runtimeInstance;
                }
            }

        }

        static readonly object initializationLock = new object();

        [SuppressMessage( "Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline" )]
        TypeAnalyzer()
        {
            ImmutableArrayTypeAdapterFactory arrayAdapterFactory = new ImmutableArrayTypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableArray`1", arrayAdapterFactory );

            ImmutableCollectionTypeAdapterFactory collectionAdapterFactory = new ImmutableCollectionTypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableHashSet`1", collectionAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableList`1", collectionAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableQueue`1", collectionAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableStack`1", collectionAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableSortedSet`1", collectionAdapterFactory );

            ImmutableDictionaryTypeAdapterFactory dictionaryAdapterFactory = new ImmutableDictionaryTypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableDictionary`2", dictionaryAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableSortedDictionary`2", dictionaryAdapterFactory );

            UITypeAdapterFactory uiFactory = new UITypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Windows", uiFactory );

            ImmutableTypeAdapterFactory dpFactory = new ImmutableTypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Windows.DependencyProperty", dpFactory );

            this.RegisterFieldRule( new WinFormsFieldRule() );
            this.RegisterFieldRule( new XamlFieldRule() );

            if ( PostSharpEnvironment.IsPostSharpRunning )
            {
                this.weavingSymbolService = PostSharpEnvironment.CurrentProject.GetService<IWeavingSymbolsService>( true );
            }
        }




        /// <summary>
        /// Scans an assembly for <see cref="RegisterTypeAdapterAttribute"/> and <see cref="AssumeImmutableAttribute"/>
        /// custom attributes and processes them.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        public void ScanAssembly( Assembly assembly )
        {
            this.processedAssemblies.GetOrAdd( assembly, this.ScanAssemblyCore );
        }

        Assembly ScanAssemblyCore( Assembly assembly )
        {
            object[] assumeImmutableAttributes = assembly.GetCustomAttributes( typeof( AssumeImmutableAttribute ), false );

            foreach ( AssumeImmutableAttribute attribute in assumeImmutableAttributes )
            {
                if ( attribute.TargetType != null )
                {
                    this.assumedImmutableTypes.TryAdd( attribute.TargetType, true );
                }
            }

            object[] fieldRuleAttributes = assembly.GetCustomAttributes( typeof( RegisterFieldRuleAttribute ), false );
            foreach ( RegisterFieldRuleAttribute attribute in fieldRuleAttributes )
            {
                this.fieldRules.Enqueue( (FieldRule)Activator.CreateInstance( attribute.FieldRuleType ) );
            }

            object[] typeAdapterAttributes = assembly.GetCustomAttributes( typeof( RegisterTypeAdapterAttribute ), false );

            foreach ( RegisterTypeAdapterAttribute attribute in typeAdapterAttributes )
            {
                this.registeredTypeAdapterFactories.TryAdd( attribute.TargetTypeName, (TypeAdapterFactory)Activator.CreateInstance( attribute.TypeAdapterFactoryType ) );
            }

            return assembly;
        }


        /// <summary>
        /// Gets the type adapter for a given type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The type adapter corresponding to the given type.</returns>
        public TypeAdapter GetTypeAdapter( Type type )
        {
            if (typesBeingAnalyzed == null)
            {
                typesBeingAnalyzed = new HashSet<Type>();
            }
            else if (typesBeingAnalyzed.Contains(type))
            {
                return TemporaryTypeAdapter.Instance;
            }

            return this.cache.GetOrAdd( type, this.GetTypeAdapterCore );
        }


        /// <summary>
        /// Gets the type adapter factory that provides a type adapter for a type,
        /// except the simple sealed immutable types.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The type adapter factory providing the type adapter for this type,
        /// or <c>null</c>.</returns>
        private TypeAdapterFactory GetTypeAdapterFactory( Type type )
        {
            TypeAdapterFactory factory;

            // Try the full type name.
            if ( this.registeredTypeAdapterFactories.TryGetValue( type.FullName, out factory ) )
            {
                return factory;
            }

            // Try the generic type definition.
            if ( type.IsGenericType && !type.IsGenericTypeDefinition && registeredTypeAdapterFactories.TryGetValue( type.GetGenericTypeDefinition().FullName, out factory ) )
            {
                return factory;
            }

            // Try namespaces.
            if ( type.Namespace != null )
            {
                factory = this.GetTypeAdapterFactoryForNamespace( type.Namespace );
                if ( factory != null )
                {
                    return factory;
                }
            }


            // Try base types.
            if (type.GetBaseType() != null)
            {
                return this.GetTypeAdapterFactory(type.GetBaseType());
            }

            return null;
        }

        /// <summary>
        /// Gets the type adapter factory that provides a type adapter for a namespace (or its parent namespaces).
        /// </summary>
        /// <param name="ns">A namespace name.</param>
        /// <returns>The type adapter factory providing the type adapter for this type,
        /// or <c>null</c>.</returns>
        private TypeAdapterFactory GetTypeAdapterFactoryForNamespace( string ns )
        {
            TypeAdapterFactory factory;

            if (this.registeredTypeAdapterFactories.TryGetValue(ns, out factory))
            {
                return factory;
            }

            int lastDot = ns.LastIndexOf( '.' );
            return lastDot < 0 ? null : this.GetTypeAdapterFactoryForNamespace(ns.Substring(0, lastDot));
        }

        /// <summary>
        /// Determines if a class (or any of its base classes) has <see cref="AssumeImmutableAttribute" />,
        /// meaning that it should be considered immutable by the weaver.
        /// </summary>
        private bool GetAssumeImmutable( Type type )
        {
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return this.GetAssumeImmutable(type.GetGenericTypeDefinition());
            }

            if ( type.GetCustomAttributes( typeof( AssumeImmutableAttribute ), false ).Length > 0 )
            {
                return true;
            }

            if (this.assumedImmutableTypes.ContainsKey(type))
            {
                return true;
            }

            return type.GetBaseType() != null && this.GetAssumeImmutable( type.GetBaseType() );
        }

        /// <summary>
        /// Determines if all fields of a class (except for those marked with <see cref="ReferenceAttribute" />)
        /// are immutable.
        /// </summary>
        private bool AreAllFieldsImmutable( Type type )
        {
            foreach ( FieldInfo field in type.GetFields( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic ) )
            {
                // If one field is mutable, the class is mutable.
                if ( (field.Attributes & FieldAttributes.InitOnly) == 0 )
                {
                    return false;
                }

                // Fields that are not references must be typed by types whose every instance is immutable.
                if ( !field.IsDefined( typeof( ReferenceAttribute ), false ) )
                {
                    TypeAdapter fieldAdapter = GetTypeAdapter( field.FieldType );
                    if ( !fieldAdapter.IsAnyInstanceImmutable || !AreAllImmutable( fieldAdapter.ObjectReferenceTypes ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets a simple type adapter based on its properties.
        /// </summary>
        /// <param name="isValueType">Indicates if the type is a <see cref="ValueType"/>.</param>
        /// <param name="isImmutable">Indicates if the type is immutable.</param>
        /// <param name="isSealed">Indicates if the type is sealed.</param>
        /// <returns>The corresponding <see cref="SimpleTypeAdapter"/>.</returns>
        private static TypeAdapter GetSimpleTypeAdapter( bool isValueType, bool isImmutable, bool isSealed )
        {
            if ( isValueType )
            {
                if ( isImmutable )
                {
                    return SimpleTypeAdapter.ImmutableValue;
                }
                else
                {
                    return SimpleTypeAdapter.MutableValue;
                }
            }
            else
            {
                if ( isImmutable )
                {
                    if ( isSealed )
                    {
                        return SimpleTypeAdapter.ImmutableSealedObject;
                    }
                    else
                    {
                        return SimpleTypeAdapter.ImmutableUnsealedObject;
                    }
                }
                else
                {
                    if ( isSealed )
                    {
                        return SimpleTypeAdapter.MutableSealedObject;
                    }
                    else
                    {
                        return SimpleTypeAdapter.MutableUnsealedObject;
                    }
                }
            }
        }


        /// <summary>
        /// Gets the type adapter for a type. This method is called by <see cref="GetTypeAdapter"/>
        /// only if the value is not already cached.
        /// </summary>
        TypeAdapter GetTypeAdapterCore(Type type)
        {
            typesBeingAnalyzed.Add(type);

            try
            {
                TypeAdapterFactory factory;
                bool isValueType = type.IsValueType;

                // built-in types and types in the System namespace are immutable.
                if ( type == typeof( string ) || type.IsPrimitive || type.IsEnum || (isValueType
                    && type.GetAssembly() == typeof( int ).GetAssembly()
                    && type.Namespace == "System")
                    || typeof( Delegate ).IsAssignableFrom( type ) )
                {
                    return SimpleTypeAdapter.ImmutableValue;
                }

                // Handle attributes
                if ( this.GetAssumeImmutable( type ) )
                {
                    return GetSimpleTypeAdapter( isValueType, true, true );
                }

                if ( (factory = this.GetTypeAdapterFactory( type )) != null )
                {
                    // There is a dedicated factory for the type.
                    return factory.CreateTypeAdapter( type );
                }

                // Handle attachable structs.
                if ( isValueType && typeof( IAttachable ).IsAssignableFrom( type ) )
                {
                    return SimpleTypeAdapter.AttachableStruct;
                }

                bool isImmutable = true; // Let immutable until proven otherwise

                if ( !isValueType && type.GetBaseType() != null )
                {
                    isImmutable = this.GetTypeAdapter( type.GetBaseType() ).IsImmutable;
                }

                if ( isImmutable )
                {
                    isImmutable = AreAllFieldsImmutable( type );
                }


                return GetSimpleTypeAdapter( isValueType, isImmutable, type.IsSealed );
            }
            finally
            {
                typesBeingAnalyzed.Remove(type);
            }
        }

        internal bool AreAllImmutable( IList<Type> objectReferenceTypes )
        {
            if (objectReferenceTypes != null)
            {
                foreach (Type referenceType in objectReferenceTypes)
                {
                    TypeAdapter adapter = GetTypeAdapter(referenceType);

                    if (!adapter.IsAnyInstanceImmutable || !AreAllImmutable(adapter.ObjectReferenceTypes))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        void RegisterTypeAdapter( string typeName, TypeAdapterFactory adapter )
        {
            this.registeredTypeAdapterFactories.GetOrAdd( typeName, adapter );
        }

        void RegisterFieldRule(FieldRule fieldRule)
        {
            this.fieldRules.Enqueue(fieldRule);
        }


        /// <summary>
        /// Gets the <see cref="RelationshipInfo"/> associated with a <see cref="FieldInfo"/>.
        /// </summary>
        /// <param name="field">A field.</param>
        /// <returns>The <see cref="RelationshipInfo"/> of the <paramref name="field"/>.</returns>
        public RelationshipInfo? GetFieldRelationshipInfo(FieldInfo field)
        {
            foreach (FieldRule fieldRule in this.fieldRules)
            {
                RelationshipInfo? relationshipInfo = fieldRule.GetRelationshipInfo(field);
                if (relationshipInfo != null)
                {
                    this.PushFieldAnnotation(field, relationshipInfo.Value.Relationship, fieldRule.GetType());
                    return relationshipInfo;
                }
            }

            return null;
        }

        internal void PushFieldAnnotation( FieldInfo field, RelationshipKind memberRelationship, Type ruleType )
        {
            // We need to manually gather annotations on members of other projects The PostSharp 4 SDK automatically gathers annotations
            // only on members of the current project.
            if (this.weavingSymbolService != null)
            {
                Type annotationType;
                switch (memberRelationship)
                {
                    case RelationshipKind.Reference:
                        annotationType = typeof(ReferenceAttribute);
                        break;

                    case RelationshipKind.Child:
                    case RelationshipKind.ParentSurrogate:
                    case RelationshipKind.ChildOrParentSurrogate:
                        annotationType = typeof(ChildAttribute);
                        break;

                    case RelationshipKind.Parent:
                        annotationType = typeof(ParentAttribute);
                        break;

                    default:
                        annotationType = null;
                        break;
                }

                if (annotationType != null)
                {
                    this.weavingSymbolService.PushAnnotation(field, annotationType, null, string.Format(CultureInfo.InvariantCulture, "The field has been classified as a {0} by {1}.", memberRelationship, ruleType.Name), 0);
                }
            }
        }
    }
}
