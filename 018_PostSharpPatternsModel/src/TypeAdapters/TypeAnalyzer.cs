/*
 * Decides which TypeAdapter describes each type's aggregation and immutability, and caches the
 * answer per type in one shared analyzer. GetTypeAdapter first checks a thread-static set of types
 * under analysis. It then fills the cache through GetTypeAdapterCore, which tries built-in
 * immutable value types, then a registered factory, then assumed-immutable markers, and finally a
 * field-by-field check. Factories are found by exact name, generic definition, enclosing namespace
 * or base type. Registrations come from the constructor and from ScanAssembly, which reads
 * assembly attributes. GetFieldRelationshipInfo asks the queued field rules in order and, during
 * weaving, records each classification as an annotation.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Primitives;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DiagnosticsPostSharpEnvironment = PostSharp.Extensibility.PostSharpEnvironment;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// One instance holds all registrations and the adapter cache; it is obtained only through
    /// Instance, since the constructor is private.
    /// </summary>
    [ExplicitCrossPackageInternal]
    internal class TypeAnalyzer
    {
        private static TypeAnalyzer runtimeInstance;


        /// <summary>
        /// While PostSharp runs, the analyzer lives in the current project's state store, so each
        /// project has its own; otherwise a single process-wide instance is created lazily with
        /// double-checked locking.
        /// </summary>
        public static TypeAnalyzer Instance
        {
            get
            {
                if (DiagnosticsPostSharpEnvironment.IsPostSharpRunning)
                {
                    var stateStore = DiagnosticsPostSharpEnvironment.CurrentProject.StateStore;

                    var instance = stateStore.Get<TypeAnalyzer>();
                    // GetOrAdd keeps a single instance if threads race to create one after Get
                    // found none.
                    if (instance == null)
                    {
                        instance = stateStore.GetOrAdd(
                            () =>
                            {
                                return new TypeAnalyzer();
                            });
                    }

                    return instance;
                }
                else
                {
                    if (runtimeInstance == null)
                    {
                        lock (initializationLock)
                        {
                            if (runtimeInstance == null)
                            {
                                runtimeInstance = new TypeAnalyzer();
                            }
                        }
                    }

                    return runtimeInstance;
                }
            }
        }

        private static readonly object initializationLock = new object();

        /// <summary>
        /// Used as a set whose value equals its key; an assembly already present is not scanned
        /// again.
        /// </summary>
        private readonly PortableConcurrentDictionary<Assembly, Assembly> processedAssemblies
            = new PortableConcurrentDictionary<Assembly, Assembly>();
        /// <summary>
        /// Types named by assembly-level AssumeImmutableAttribute; GetAssumeImmutable reads only
        /// whether a key is present.
        /// </summary>
        private readonly PortableConcurrentDictionary<Type, bool> assumedImmutableTypes
            = new PortableConcurrentDictionary<Type, bool>();
        /// <summary>
        /// Factories keyed by type full name, generic definition name or namespace, matched
        /// ignoring case; the first registration of a name wins because both TryAdd and GetOrAdd
        /// keep an existing entry.
        /// </summary>
        private readonly PortableConcurrentDictionary<string, TypeAdapterFactory> registeredTypeAdapterFactories
            = new PortableConcurrentDictionary<string, TypeAdapterFactory>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds final adapters per type; a TemporaryTypeAdapter is returned before GetOrAdd and so
        /// never stored here.
        /// </summary>
        private readonly PortableConcurrentDictionary<Type, TypeAdapter> cache
            = new PortableConcurrentDictionary<Type, TypeAdapter>();
        /// <summary>
        /// Rules are consulted in enqueue order: the WinForms and XAML rules from the constructor
        /// first, then rules from scanned assemblies.
        /// </summary>
        private readonly PortableConcurrentQueue<FieldRule> fieldRules
            = new PortableConcurrentQueue<FieldRule>();


        /// <summary>
        /// Scans a given assembly and searches for custom attributes <see cref="RegisterFieldRuleAttribute"/>
        /// and <see cref="RegisterTypeAdapterAttribute"/>.
        /// </summary>
        /// <param name="assembly">The assembly to scan.</param>
        public void ScanAssembly( Assembly assembly )
        {
            this.processedAssemblies.GetOrAdd( assembly, this.ScanAssemblyCore );
        }

        private Assembly ScanAssemblyCore( Assembly assembly )
        {
            // Attributes whose TargetType is null are skipped.
            foreach ( AssumeImmutableAttribute attribute in
                assembly.GetCustomAttributes( typeof( AssumeImmutableAttribute ), false ) )
            {
                if ( attribute.TargetType != null )
                {
                    this.assumedImmutableTypes.TryAdd( attribute.TargetType, true );
                }
            }

            foreach ( RegisterFieldRuleAttribute attribute in
                assembly.GetCustomAttributes( typeof( RegisterFieldRuleAttribute ), false ) )
            {
                // The rule type needs a public parameterless constructor and must derive from
                // FieldRule, otherwise Activator or the cast throws.
                this.fieldRules.Enqueue( (FieldRule) Activator.CreateInstance( attribute.FieldRuleType ) );
            }

            foreach ( RegisterTypeAdapterAttribute attribute in
                assembly.GetCustomAttributes( typeof( RegisterTypeAdapterAttribute ), false ) )
            {
                // TryAdd leaves an existing factory in place, so a name registered by the
                // constructor or by an earlier assembly is not replaced.
                this.registeredTypeAdapterFactories.TryAdd(
                    attribute.TargetTypeName, (TypeAdapterFactory) Activator.CreateInstance( attribute.TypeAdapterFactoryType ) );
            }

            // The return value only fills the processedAssemblies entry.
            return assembly;
        }

        /// <summary>
        /// Set only while PostSharp runs; when null, PushFieldAnnotation does nothing.
        /// </summary>
        private readonly IWeavingSymbolsService weavingSymbolService;
        /// <summary>
        /// Per-thread set of types whose adapter is being computed, used to stop recursion when a
        /// type reaches itself through fields or base types; created lazily because a thread-static
        /// initializer would run only on the first thread.
        /// </summary>
        [ThreadStatic]
        private static HashSet<Type> typesBeingAnalyzed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeAnalyzer"/> class.
        /// </summary>
        private TypeAnalyzer()
        {
            ImmutableArrayTypeAdapterFactory immutableArrayTypeAdapterFactory = new ImmutableArrayTypeAdapterFactory();
            // Backtick names are generic definition names, matched by the second lookup in
            // GetTypeAdapterFactory; constructor entries precede any scanned assembly and so take
            // precedence.
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableArray`1", immutableArrayTypeAdapterFactory );

            ImmutableCollectionTypeAdapterFactory immutableCollectionTypeAdapterFactory = new ImmutableCollectionTypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableHashSet`1", immutableCollectionTypeAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableList`1", immutableCollectionTypeAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableQueue`1", immutableCollectionTypeAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableStack`1", immutableCollectionTypeAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableSortedSet`1", immutableCollectionTypeAdapterFactory );

            ImmutableDictionaryTypeAdapterFactory immutableDictionaryTypeAdapterFactory = new ImmutableDictionaryTypeAdapterFactory();
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableDictionary`2", immutableDictionaryTypeAdapterFactory );
            this.RegisterTypeAdapter( "System.Collections.Immutable.ImmutableSortedDictionary`2", immutableDictionaryTypeAdapterFactory );
            
            UITypeAdapterFactory uiAdapterFactory = new UITypeAdapterFactory();
            // A namespace key: it matches types in System.Windows and in any namespace below it.
            this.RegisterTypeAdapter( "System.Windows", uiAdapterFactory );
            // Exact type names are tried before namespaces, so DependencyProperty gets the
            // immutable adapter instead of the UI adapter.
            this.RegisterTypeAdapter( "System.Windows.DependencyProperty", new ImmutableTypeAdapterFactory() );

            this.RegisterFieldRule( new WinFormsFieldRule() );
            this.RegisterFieldRule( new XamlFieldRule() );
            

            if (DiagnosticsPostSharpEnvironment.IsPostSharpRunning)
            {
                this.weavingSymbolService = DiagnosticsPostSharpEnvironment.CurrentProject.GetService<IWeavingSymbolsService>(
                    true );
            }
        }

        /// <summary>
        /// Gets a <see cref="TypeAdapter"/> given a type.
        /// </summary>
        /// <param name="type">A type.</param>
        public TypeAdapter GetTypeAdapter( Type type )
        {
            // Only the first call on a thread creates the set; a type already in it is
            // mid-analysis on this thread, so a placeholder is returned instead of recursing.
            if ( typesBeingAnalyzed == null )
            {
                typesBeingAnalyzed = new HashSet<Type>();
            }
            else if ( typesBeingAnalyzed.Contains( type ) )
            {
                return TemporaryTypeAdapter.Instance;
            }

            // GetTypeAdapterCore runs on a cache miss and adds and removes the type in the set
            // around its work.
            return this.cache.GetOrAdd( type, this.GetTypeAdapterCore );
        }

        private TypeAdapterFactory GetTypeAdapterFactory( Type type )
        {
            TypeAdapterFactory typeAdapterFactory;

            // The exact full name is tried first.
            if ( this.registeredTypeAdapterFactories.TryGetValue(ReflectionApiWrapper.FullName( type ), out typeAdapterFactory ) )
            {
                return typeAdapterFactory;
            }

            // Closed generics fall back to their definition name: ImmutableList<int>'s full name
            // includes its type argument and misses, but
            // System.Collections.Immutable.ImmutableList`1 matches.
            if ( ReflectionApiWrapper.IsGenericType( type ) && !ReflectionApiWrapper.IsGenericTypeDefinition( type ) 
                && this.registeredTypeAdapterFactories.TryGetValue(ReflectionApiWrapper.FullName( type.GetGenericTypeDefinition() ),
                out typeAdapterFactory) )
            {
                return typeAdapterFactory;
            }

            // Types without a namespace skip the namespace search.
            if ( type.Namespace != null )
            {
                typeAdapterFactory = this.GetTypeAdapterFactoryForNamespace( type.Namespace );

                if ( typeAdapterFactory != null )
                {
                    return typeAdapterFactory;
                }
            }

            // Recursing on the base type lets a subclass inherit an ancestor's factory, for
            // example a class derived from a System.Windows type gets the UI adapter; the chain
            // ends at a type with no base.
            if ( ReflectionApiWrapper.GetBaseType( type ) != null )
            {
                return GetTypeAdapterFactory( ReflectionApiWrapper.GetBaseType( type ) );
            }

            return null;
        }

        /// <summary>
        /// Example: for System.Windows.Controls, tries System.Windows.Controls and then
        /// System.Windows, which matches; an unregistered name with no dot gives null.
        /// </summary>
        private TypeAdapterFactory GetTypeAdapterFactoryForNamespace( string ns )
        {
            TypeAdapterFactory typeAdapterFactory;
            if ( this.registeredTypeAdapterFactories.TryGetValue( ns, out typeAdapterFactory ) )
            {
                return typeAdapterFactory;
            }

            int lastDot = ns.LastIndexOf( '.' );

            if ( lastDot < 0 )
            {
                return null;
            }

            // Attempt to resolve a less-qualified namespace.
            return this.GetTypeAdapterFactoryForNamespace( ns.Substring( 0, lastDot ) );
        }

        /// <summary>
        /// True when the type, its generic definition or any base carries AssumeImmutableAttribute
        /// or IsReadOnlyAttribute, or was listed by an assembly-level AssumeImmutableAttribute.
        /// </summary>
        private bool GetAssumeImmutable( Type type )
        {
            // A closed generic is judged only by its definition, so every instantiation shares the
            // answer.
            if ( ReflectionApiWrapper.IsGenericType( type ) && !ReflectionApiWrapper.IsGenericTypeDefinition( type ) )
            {
                return this.GetAssumeImmutable( type.GetGenericTypeDefinition() );
            }
            if ( type.GetCustomAttributes( typeof( AssumeImmutableAttribute ), false ).Length > 0 )
            {
                return true;
            }

            // Matched by full name through attribute data, so any attribute type with that name
            // counts, such as the one the C# compiler emits for a readonly struct.
            if ( type.GetCustomAttributesData().Any( x => ReflectionApiWrapper.GetAttributeType( x ).FullName == "System.Runtime.CompilerServices.IsReadOnlyAttribute" ) )
            {
                return true;
            }
            if ( this.assumedImmutableTypes.ContainsKey( type ) )
            {
                return true;
            }

            // Walks up the base chain and ends false at a type with no base.
            return ReflectionApiWrapper.GetBaseType( type ) != null && GetAssumeImmutable( ReflectionApiWrapper.GetBaseType( type ) );
        }

        /// <summary>
        /// Checks only fields declared on this type; inherited fields are covered by the base
        /// adapter's IsImmutable in GetTypeAdapterCore.
        /// </summary>
        private bool AreAllFieldsImmutable( Type type )
        {
            foreach ( FieldInfo field in type.GetFields( BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
            {
                // A field not marked readonly makes the type mutable.
                if ( ( field.Attributes & FieldAttributes.InitOnly ) == 0 )
                {
                    return false;
                }

                // A field marked ReferenceAttribute only has to be readonly. Any other field needs
                // a type whose every instance is immutable, along with every type reachable
                // through its ObjectReferenceTypes.
                if ( !field.IsDefined( typeof( ReferenceAttribute ), false ) )
                {
                    // A field whose type is still under analysis gets TemporaryTypeAdapter, whose
                    // IsAnyInstanceImmutable is false, so a type referring to itself through a
                    // field comes out mutable.
                    TypeAdapter typeAdapter = this.GetTypeAdapter( field.FieldType );
                    if ( !typeAdapter.IsAnyInstanceImmutable || !this.AreAllImmutable( typeAdapter.ObjectReferenceTypes ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// isSealed is ignored for value types, which get an adapter flagged sealed that allows no
        /// relationship.
        /// </summary>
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

        /// <summary>
        /// Must be reached through GetTypeAdapter, which creates typesBeingAnalyzed; the finally
        /// block removes the type even on an exception, so later calls on this thread do not get a
        /// placeholder.
        /// </summary>
        private TypeAdapter GetTypeAdapterCore( Type type )
        {
            typesBeingAnalyzed.Add( type );

            TypeAdapter typeAdapter;
            TypeAdapterFactory typeAdapterFactory;
            bool isValueType;

            try
            {


                isValueType = ReflectionApiWrapper.IsValueType( type );

                // Strings, primitives, enums, delegates, and value types from int's assembly and
                // namespace (for example DateTime or decimal) are taken as immutable values
                // without further checks.
                if ( type == typeof( string ) ||
                     ReflectionApiWrapper.IsPrimitive( type ) ||
                     ReflectionApiWrapper.IsEnum( type ) ||
                     ( isValueType &&
                     ReflectionApiWrapper.GetAssembly( type ) == ReflectionApiWrapper.GetAssembly( typeof( int ) ) &&
                     type.Namespace == typeof( int ).Namespace ) ||
                     typeof( Delegate ).IsAssignableFrom( type ) )
                {
                    return SimpleTypeAdapter.ImmutableValue;
                }

                // A registered factory wins over attributes and field analysis.
                typeAdapterFactory = this.GetTypeAdapterFactory( type );
                if ( typeAdapterFactory != null )
                {
                    typeAdapter = typeAdapterFactory.CreateTypeAdapter( type );
                    return typeAdapter;
                }

                if ( this.GetAssumeImmutable( type ) )
                {
                    // Assumed-immutable types are flagged sealed whatever their real sealedness,
                    // so IsAnyInstanceImmutable holds for them.
                    return GetSimpleTypeAdapter( isValueType, true, true );
                }

                // Structs implementing IAttachable skip the field check and become mutable but
                // eligible as child or parent surrogate.
                if ( isValueType && typeof( IAttachable ).IsAssignableFrom( type ) )
                {
                    return SimpleTypeAdapter.AttachableStruct;
                }

                bool isImmutable = true;

                // A class inherits mutability from its base: a class with only readonly fields
                // that derives from a class with a writable field is mutable. Value types skip
                // this step.
                if ( !isValueType && ReflectionApiWrapper.GetBaseType( type ) != null )
                {
                    isImmutable = this.GetTypeAdapter( ReflectionApiWrapper.GetBaseType( type ) ).IsImmutable;
                }

                // Field analysis runs only while the type still counts as immutable.
                if ( isImmutable )
                {
                    isImmutable = this.AreAllFieldsImmutable( type );
                }

                return GetSimpleTypeAdapter( isValueType, isImmutable, ReflectionApiWrapper.IsSealed( type ) );
            }
            finally
            {
                typesBeingAnalyzed.Remove( type );
            }
        }

        /// <summary>
        /// A null or empty list counts as all immutable; recursion follows each adapter's
        /// ObjectReferenceTypes, and a type under analysis yields the placeholder and fails the
        /// check.
        /// </summary>
        internal bool AreAllImmutable( IList<Type> objectReferenceTypes )
        {
            if ( objectReferenceTypes != null )
            {
                foreach ( Type type in objectReferenceTypes )
                {
                    TypeAdapter ta = this.GetTypeAdapter( type );
                    if ( !ta.IsAnyInstanceImmutable || !this.AreAllImmutable( ta.ObjectReferenceTypes ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Registers a <see cref="TypeAdapter"/> for a specific type or namespace.
        /// </summary>
        /// <param name="typeName">Full name of the type or namespace.</param>
        /// <param name="adapter">A <see cref="TypeAdapterFactory"/> for the type or namespace.</param>
        private void RegisterTypeAdapter( string typeName, TypeAdapterFactory adapter )
        {
            // GetOrAdd keeps an existing entry, so registering a name twice keeps the first
            // factory.
            this.registeredTypeAdapterFactories.GetOrAdd( typeName, adapter );
        }

        /// <summary>
        /// Registers a <see cref="FieldRule"/> that applies to all fields unless
        /// prevented by a previously registered <see cref="FieldRule"/>.
        /// </summary>
        /// <param name="fieldRule">A <see cref="FieldRule"/>.</param>
        private void RegisterFieldRule( FieldRule fieldRule )
        {
            this.fieldRules.Enqueue( fieldRule );
        }

        /// <summary>
        /// Gets the <see cref="RelationshipInfo"/> that applies to a specified field, if any. Field rules
        /// registered with <see cref="RegisterFieldRule"/> are scanned until one of them recognizes the
        /// specified field.
        /// </summary>
        /// <param name="field">A field.</param>
        /// <returns>A <see cref="RelationshipInfo"/> that applies to the specified field, or <b>null</b>
        /// if no field rule applies.</returns>
        public RelationshipInfo? GetFieldRelationshipInfo( FieldInfo field )
        {
            // Lockless, because we want thread-safety, not atomicity.
            foreach ( FieldRule rule in this.fieldRules )
            {
                // The first rule that returns a value decides, and later rules are not asked.
                RelationshipInfo? ri = rule.GetRelationshipInfo( field );
                if ( ri != null )
                {
                    // The annotation is pushed on every call that resolves a field, not once per
                    // field.
                    this.PushFieldAnnotation( field, ri.Value.Relationship, rule.GetType() );
                    return ri;
                }
            }


            // Null means no rule recognized the field.
            return null;
        }

        internal void PushFieldAnnotation( FieldInfo field, RelationshipKind memberRelationship, Type ruleType )
        {
            if ( this.weavingSymbolService != null )
            {
                Type annotationType;

                // Child, ParentSurrogate and ChildOrParentSurrogate all map to ChildAttribute;
                // None and any unlisted kind push nothing.
                switch ( memberRelationship )
                {
                    case RelationshipKind.Reference:
                        annotationType = typeof( ReferenceAttribute );
                        break;
                    case RelationshipKind.Child:
                    case RelationshipKind.ParentSurrogate:
                    case RelationshipKind.ChildOrParentSurrogate:
                        annotationType = typeof( ChildAttribute );
                        break;
                    case RelationshipKind.Parent:
                        annotationType = typeof( ParentAttribute );
                        break;
                    default:
                        annotationType = null;
                        break;
                }

                if ( annotationType != null )
                {
                    // The message names the kind and the rule class, for example "classified as a
                    // Child by WinFormsFieldRule".
                    this.weavingSymbolService.PushAnnotation(
                        field,
                        annotationType,
                        null,
                        string.Format( CultureInfo.InvariantCulture, "The field has been classified as a {0} by {1}.", memberRelationship, ruleType.Name ) );
                }
            }
        }
    }
}
