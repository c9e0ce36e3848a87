/*
 * Rewrites the annotation repository so that every annotation whose type derives from
 * MulticastAttribute is replaced by instances on the elements its properties select. Execute
 * splits the repository's list into kept annotations and candidates, one per selected element. It
 * then adds the attributes that types inherit from marked base types of other modules. Candidates
 * are grouped per target and attribute type, ordered, and reduced by the exclude, replace and
 * AllowMultiple rules, and the survivors are appended before the whole list is stored back. The
 * selection methods use the comparer that Execute creates and the per-type usage cache, so they
 * rely on Execute having set that comparer first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// The task of the task type "MulticastAttribute": replaces, in the annotation repository, each annotation whose
    /// type derives from <see cref="MulticastAttribute"/> by its instances on the elements it selects, as its properties
    /// (<c>AttributeTargetElements</c>, <c>AttributeTargetTypes</c>, <c>AttributeTargetTypeAttributes</c>,
    /// <c>AttributeTargetMembers</c>, <c>AttributeTargetMemberAttributes</c>, <c>AttributeExclude</c>,
    /// <c>AttributePriority</c>, <c>AttributeReplace</c>, <c>AttributeInheritance</c>) and the
    /// <see cref="MulticastAttributeUsageAttribute"/> of its type say.
    /// </summary>
    public sealed class MulticastAttributeTask : Task, IMulticastAttributeService
    {
        /// <summary>
        /// The characteristic groups that CompleteAttributes and StronglyConstrainedAttributes
        /// handle one at a time: a group with no bit set is treated as unconstrained, independently
        /// of the other groups.
        /// </summary>
        private static readonly MulticastAttributes[] attributeGroups =
        {
            MulticastAttributes.AnyVisibility, MulticastAttributes.AnyScope, MulticastAttributes.AnyAbstraction,
            MulticastAttributes.AnyVirtuality, MulticastAttributes.AnyImplementation, MulticastAttributes.AnyLiterality,
            MulticastAttributes.AnyGeneration, MulticastAttributes.AnyParameter
        };

        /// <summary>
        /// Cache of resolved usages per attribute type, filled by GetUsage and never cleared, so
        /// each attribute type's base chain is read once per task.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, Usage> usages = new Dictionary<TypeDefDeclaration, Usage>();
        /// <summary>
        /// Null until Execute sets it; every type, member and parameter filter in the selection
        /// methods dereferences it.
        /// </summary>
        private MulticastAttributesComparer comparer;

        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;
            // The repository's list is read once here and replaced by a single SetAnnotations call
            // at the end of Execute.
            AnnotationRepositoryTask repository = this.Project.GetTask<AnnotationRepositoryTask>( true );

            // Found in the domain: a module that uses aspects references their types, seldom MulticastAttribute itself.
            ITypeSignature multicastAttributeType = module.Domain?.FindTypeDefinition( typeof(MulticastAttribute), BindingOptions.DontThrowException );
            // When the domain has no MulticastAttribute, nothing can be multicast and the
            // repository is left untouched.
            if ( multicastAttributeType == null )
                return true;

            this.comparer = new MulticastAttributesComparer( this.Project );

            // The new list: kept annotations in their found order, then inherited non-multicast
            // ones, then the applied multicast instances group by group.
            List<IAnnotationInstance> annotations = new List<IAnnotationInstance>();
            // One entry per annotation and selected element; a candidate's Sequence is its index
            // in this list, so it follows the order of discovery.
            List<Candidate> candidates = new List<Candidate>();

            foreach ( IAnnotationInstance annotation in repository.Annotations )
            {
                TypeDefDeclaration annotationType = AnnotationRepositoryTask.GetAnnotationType( annotation );
                // Annotations whose type cannot be bound, that have no target, or whose type is
                // not multicast are kept exactly as found.
                if ( annotationType == null || annotation.TargetElement == null || !annotationType.IsDerivedFrom( multicastAttributeType ) )
                {
                    annotations.Add( annotation );
                    continue;
                }

                // A multicast annotation is not kept itself: only its candidates survive, so one
                // that selects no element disappears from the repository.
                this.AddCandidates( annotation, annotationType, candidates );
            }

            // Runs after the repository's own annotations, so inherited candidates get higher
            // Sequence numbers and win ties of priority and level.
            this.AddInheritedAnnotations( module, multicastAttributeType, annotations, candidates );

            // Per element and attribute type, the instances are applied by priority, then from the outermost element
            // (assembly, type, member, parameter) to the innermost, then in the order they were found.
            foreach ( IGrouping<(MetadataDeclaration, TypeDefDeclaration), Candidate> group in candidates.GroupBy( c => (c.Target, c.AttributeType) ) )
            {
                // Survivors of the current group; each rule below can empty it before the next
                // candidate is added.
                List<Candidate> applied = new List<Candidate>();

                // Ascending order, so the later ones override the earlier. Example: with
                // priorities 0 and 5 on the same element, the priority-5 instance is processed
                // last.
                foreach ( Candidate candidate in group.OrderBy( c => c.Priority ).ThenBy( c => c.Level ).ThenBy( c => c.Sequence ) )
                {
                    // An excluding candidate removes everything applied before it and is not
                    // applied itself; a candidate ordered after it can still be applied. Example:
                    // A (priority 0), exclusion (1), C (2) leaves only C.
                    if ( candidate.Exclude )
                    {
                        applied.Clear();
                        continue;
                    }

                    // Replace, or an attribute type without AllowMultiple, keeps only the latest
                    // candidate. Example: three single-use candidates in a group leave just the
                    // last in the order above.
                    if ( candidate.Replace || !candidate.Usage.AllowMultiple )
                        applied.Clear();

                    applied.Add( candidate );
                }

                foreach ( Candidate candidate in applied )
                {
                    // The original instance is reused when it already sits on the target;
                    // otherwise it is wrapped, with Origin pointing to the annotation that was
                    // multicast.
                    annotations.Add( candidate.Annotation.TargetElement == candidate.Target
                                         ? candidate.Annotation
                                         : new MulticastAnnotationInstance( candidate.Annotation.Value, candidate.Target, candidate.Annotation ) );
                }
            }

            // SetAnnotations also drops the repository's type index, so the next lookup by type is
            // built from this new list.
            repository.SetAnnotations( annotations );
            return true;
        }

        /// <summary>
        /// Gives the types of the module the custom attributes of their base types of other modules that are marked with
        /// <see cref="HasInheritedAttribute"/>: a multicast attribute whose inheritance is not <c>None</c> is multicast
        /// from the derived type; another attribute is given on the derived type.
        /// </summary>
        private void AddInheritedAnnotations( ModuleDeclaration module, ITypeSignature multicastAttributeType, List<IAnnotationInstance> annotations,
                                              List<Candidate> candidates )
        {
            // Every type definition of the module is examined as a possible heir of attributes.
            IEnumerator<MetadataDeclaration> types = module.GetDeclarationEnumerator( TokenType.TypeDef );
            while ( types.MoveNext() )
            {
                TypeDefDeclaration type = (TypeDefDeclaration) types.Current;

                // The whole base chain is walked, so attributes of any ancestor count, not just
                // those of the direct base.
                for ( TypeDefDeclaration baseType = type.BaseTypeDef; baseType != null; baseType = baseType.BaseTypeDef )
                {
                    // Only base types from other modules, excluding mscorlib, that carry the
                    // HasInheritedAttribute marker contribute attributes.
                    if ( baseType.Module == module || baseType.Module.IsMscorlib || !HasInheritedAttributes( baseType ) )
                        continue;

                    foreach ( CustomAttributeDeclaration attribute in baseType.CustomAttributes )
                    {
                        TypeDefDeclaration attributeType = AnnotationRepositoryTask.GetAnnotationType( attribute );
                        // The marker itself is not passed on, and attributes whose type cannot be
                        // bound are skipped.
                        if ( attributeType == null || IsHasInheritedAttribute( attributeType ) )
                            continue;

                        // Placed on the derived type; the base's custom attribute declaration
                        // serves as both its value and its origin.
                        MulticastAnnotationInstance inherited = new MulticastAnnotationInstance( attribute, type, attribute );

                        // A plain attribute is added directly; a multicast one with Inheritance
                        // None, whether set on the attribute or taken from its usage, is dropped;
                        // any other is multicast from the derived type.
                        if ( !attributeType.IsDerivedFrom( multicastAttributeType ) )
                            annotations.Add( inherited );
                        else if ( GetNamedArgument( attribute, "AttributeInheritance", this.GetUsage( attributeType ).Inheritance ) != MulticastInheritance.None )
                            this.AddCandidates( inherited, attributeType, candidates );
                    }
                }
            }
        }

        /// <summary>
        /// True when any custom attribute of the type is the marker, matched by runtime name.
        /// </summary>
        private static bool HasInheritedAttributes( TypeDefDeclaration type )
        {
            foreach ( CustomAttributeDeclaration attribute in type.CustomAttributes )
            {
                if ( attribute.Constructor?.DeclaringType is INamedType attributeType && IsHasInheritedAttribute( attributeType ) )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares full runtime names rather than type identity, so a marker type with this name
        /// from any module matches.
        /// </summary>
        private static bool IsHasInheritedAttribute( INamedType type ) => NamedTypeHelper.GetRuntimeName( type ) == typeof(HasInheritedAttribute).FullName;

        private void AddCandidates( IAnnotationInstance annotation, TypeDefDeclaration annotationType, List<Candidate> candidates )
        {
            Usage usage = this.GetUsage( annotationType );
            IAnnotationValue value = annotation.Value;

            // Default means all the usage allows; otherwise the requested kinds are intersected
            // with it. Example: Method|Field requested with ValidOn = Method gives Method only.
            MulticastTargets targets = GetNamedArgument( value, "AttributeTargetElements", MulticastTargets.Default );
            targets = targets == MulticastTargets.Default ? usage.ValidOn : targets & usage.ValidOn;

            // A null pattern means no name filter; the regexes are built once here and reused for
            // every element tested.
            string targetTypes = GetNamedArgument<string>( value, "AttributeTargetTypes", null );
            string targetMembers = GetNamedArgument<string>( value, "AttributeTargetMembers", null );
            // The attribute's own AttributeInheritance wins over the usage's default.
            MulticastInheritance inheritance = GetNamedArgument( value, "AttributeInheritance", usage.Inheritance );

            // For type and member characteristics, each group takes the bits the attribute asks
            // for where it sets some, else the bits the usage declares.
            Selection selection =
                new Selection
                {
                    Targets = targets,
                    TypeName = targetTypes == null ? null : CheckAndBuildWildcard( targetTypes, "AttributeTargetTypes", value, annotation.TargetElement ),
                    MemberName = targetMembers == null ? null : CheckAndBuildWildcard( targetMembers, "AttributeTargetMembers", value, annotation.TargetElement ),
                    TypeAttributes = StronglyConstrainedAttributes(
                        usage.TargetTypeAttributes, GetNamedArgument( value, "AttributeTargetTypeAttributes", MulticastAttributes.Default ) ),
                    MemberAttributes = StronglyConstrainedAttributes(
                        usage.TargetMemberAttributes, GetNamedArgument( value, "AttributeTargetMemberAttributes", MulticastAttributes.Default ) ),
                    Inheritance = inheritance
                };

            List<MetadataDeclaration> selected = new List<MetadataDeclaration>();
            // Select can reach one element more than once, for example an overriding method found
            // both directly and through inheritance, hence Distinct below.
            this.Select( annotation.TargetElement, selection, selected );

            // Unset properties default to priority 0, no exclusion and no replacement.
            int priority = GetNamedArgument( value, "AttributePriority", 0 );
            bool exclude = GetNamedArgument( value, "AttributeExclude", false );
            bool replace = GetNamedArgument( value, "AttributeReplace", false );
            // The level comes from the element carrying the annotation, so all candidates of one
            // annotation share it whatever their targets.
            int level = GetLevel( annotation.TargetElement );

            // Sequence is the count before adding, so it grows across all annotations and their
            // targets in processing order.
            foreach ( MetadataDeclaration target in selected.Distinct() )
            {
                candidates.Add(
                    new Candidate
                    {
                        Annotation = annotation,
                        AttributeType = annotationType,
                        Usage = usage,
                        Target = target,
                        Priority = priority,
                        Exclude = exclude,
                        Replace = replace,
                        Level = level,
                        Sequence = candidates.Count
                    } );
            }
        }

        #region Selection

        /// <summary>
        /// The parsed filter of one annotation; a null regex accepts any name.
        /// </summary>
        private sealed class Selection
        {
            public MulticastTargets Targets;
            public Regex TypeName;
            public Regex MemberName;
            public MulticastAttributes TypeAttributes;
            public MulticastAttributes MemberAttributes;
            public MulticastInheritance Inheritance;
        }

        /// <summary>
        /// Dispatches on the kind of element that carries the annotation; the carrier bounds what
        /// can be selected below it.
        /// </summary>
        private void Select( MetadataDeclaration element, Selection selection, List<MetadataDeclaration> selected )
        {
            switch ( element )
            {
                case AssemblyManifestDeclaration _:
                case ModuleDeclaration _:
                    // The assembly or module itself is selected only when Assembly is requested;
                    // its types are examined either way.
                    if ( (selection.Targets & MulticastTargets.Assembly) != 0 )
                        selected.Add( element );

                    // Types are walked from the carrier's module, and SelectType descends into
                    // their nested types.
                    foreach ( TypeDefDeclaration type in element.Module.Types )
                        this.SelectType( type, selection, selected );
                    break;

                case TypeDefDeclaration type:
                    this.SelectType( type, selection, selected );
                    break;

                case MethodDefDeclaration method:
                    // The false flag skips the parameter characteristic check, since the attribute
                    // sits on the method itself.
                    this.SelectMethod( method, selection, selected, false );
                    break;

                case FieldDefDeclaration field:
                    if ( (selection.Targets & MulticastTargets.Field) != 0 )
                        selected.Add( field );
                    break;

                case PropertyDeclaration property:
                    if ( (selection.Targets & (MulticastTargets.Property | MulticastTargets.NamedProperty)) != 0 )
                        selected.Add( property );
                    // Accessors are examined even when the property itself is not selected, so
                    // accessor methods and their parameters can be targets.
                    foreach ( MethodSemanticDeclaration semantic in property.Members )
                        this.SelectMethod( semantic.Method, selection, selected, false );
                    break;

                case EventDeclaration @event:
                    if ( (selection.Targets & MulticastTargets.Event) != 0 )
                        selected.Add( @event );
                    foreach ( MethodSemanticDeclaration semantic in @event.Members )
                        this.SelectMethod( semantic.Method, selection, selected, false );
                    break;

                case ParameterDeclaration parameter:
                    // A return parameter is tested against ReturnValue and any other parameter
                    // against Parameter.
                    if ( (selection.Targets & (parameter.IsReturnParameter ? MulticastTargets.ReturnValue : MulticastTargets.Parameter)) != 0 )
                        selected.Add( parameter );
                    break;

                default:
                    // Any other kind of carrier is selected as it stands, whatever the requested
                    // targets.
                    selected.Add( element );
                    break;
            }
        }

        private void SelectType( TypeDefDeclaration type, Selection selection, List<MetadataDeclaration> selected )
        {
            if ( this.TypeMatches( type, selection ) )
            {
                // The type itself needs its kind among the targets; its members are examined below
                // even when it fails this test.
                if ( (selection.Targets & GetTypeKind( type )) != 0 )
                {
                    selected.Add( type );

                    // Derived types are reached only through a type that was itself selected.
                    if ( selection.Inheritance != MulticastInheritance.None )
                        this.SelectDerivedTypes( type, selection, selected );
                }

                // Members are visited only when some member, property, parameter or return value
                // target is requested.
                if ( (selection.Targets & (MulticastTargets.AnyMember | MulticastTargets.NamedProperty | MulticastTargets.Parameter | MulticastTargets.ReturnValue)) != 0 )
                    this.SelectMembers( type, selection, selected );
            }

            // Nested types are examined even when the outer type fails the name or characteristic
            // filter.
            foreach ( TypeDefDeclaration nestedType in type.Types )
                this.SelectType( nestedType, selection, selected );
        }

        private void SelectDerivedTypes( TypeDefDeclaration type, Selection selection, List<MetadataDeclaration> selected )
        {
            ITypeHierarchyService typeHierarchy = this.Project.GetService<ITypeHierarchyService>( false );
            // Without a type hierarchy service, derived types are silently not selected.
            if ( typeHierarchy == null )
                return;

            IEnumerator<TypeDefDeclaration> derivedTypes = typeHierarchy.GetDerivedTypesEnumerator( type, true, this.Project.Module );
            while ( derivedTypes.MoveNext() )
            {
                // Derived types are not tested against the type name pattern or type
                // characteristics, only against their kind.
                if ( (selection.Targets & GetTypeKind( derivedTypes.Current )) != 0 )
                    selected.Add( derivedTypes.Current );

                // The members of derived types are selected only for Multicast inheritance; other
                // non-None values select just the types.
                if ( selection.Inheritance == MulticastInheritance.Multicast )
                    this.SelectMembers( derivedTypes.Current, selection, selected );
            }
        }

        private bool TypeMatches( TypeDefDeclaration type, Selection selection )
        {
            // The pattern is tested against the type's runtime name.
            if ( selection.TypeName != null && !selection.TypeName.IsMatch( NamedTypeHelper.GetRuntimeName( type ) ) )
                return false;

            return this.comparer.CompareTypeAttributes( selection.TypeAttributes, type ).IsSuccessful;
        }

        private bool MemberMatches( string name, Selection selection )
        {
            // Null accepts any name.
            return selection.MemberName == null || selection.MemberName.IsMatch( name );
        }

        private void SelectMembers( TypeDefDeclaration type, Selection selection, List<MetadataDeclaration> selected )
        {
            // Methods are always examined, because SelectMethod then decides by kind and also
            // reaches parameters and return values.
            foreach ( MethodDefDeclaration method in type.Methods )
            {
                if ( this.MemberMatches( method.Name, selection ) &&
                     this.comparer.CompareMethodAttributes( selection.MemberAttributes, method ).IsSuccessful )
                    this.SelectMethod( method, selection, selected, true );
            }

            // Fields, properties and events are examined only when their own target bits are
            // requested.
            if ( (selection.Targets & MulticastTargets.Field) != 0 )
            {
                foreach ( FieldDefDeclaration field in type.Fields )
                {
                    if ( this.MemberMatches( field.Name, selection ) &&
                         this.comparer.CompareFieldAttributes( selection.MemberAttributes, field ).IsSuccessful )
                        selected.Add( field );
                }
            }

            if ( (selection.Targets & (MulticastTargets.Property | MulticastTargets.NamedProperty)) != 0 )
            {
                foreach ( PropertyDeclaration property in type.Properties )
                {
                    if ( this.MemberMatches( property.Name, selection ) &&
                         this.comparer.ComparePropertyAttributes( selection.MemberAttributes, property ).IsSuccessful )
                        selected.Add( property );
                }
            }

            if ( (selection.Targets & MulticastTargets.Event) != 0 )
            {
                foreach ( EventDeclaration @event in type.Events )
                {
                    if ( this.MemberMatches( @event.Name, selection ) &&
                         this.comparer.CompareEventAttributes( selection.MemberAttributes, @event ).IsSuccessful )
                        selected.Add( @event );
                }
            }
        }

        private void SelectMethod( MethodDefDeclaration method, Selection selection, List<MetadataDeclaration> selected, bool fromType )
        {
            // The kind comes from the metadata name: ".ctor" is an instance constructor, ".cctor"
            // a static constructor, anything else a method.
            MulticastTargets kind = method.Name == ".ctor" ? MulticastTargets.InstanceConstructor :
                                    method.Name == ".cctor" ? MulticastTargets.StaticConstructor : MulticastTargets.Method;

            if ( (selection.Targets & kind) != 0 )
            {
                selected.Add( method );

                // Overrides are added only for virtual methods that were selected and only when
                // inheritance is requested.
                if ( selection.Inheritance != MulticastInheritance.None && method.IsVirtual )
                    this.SelectOverridingMethods( method, selected );
            }

            if ( (selection.Targets & MulticastTargets.Parameter) != 0 )
            {
                foreach ( ParameterDeclaration parameter in method.Parameters )
                {
                    // Parameters reached from a type are filtered by member characteristics; those
                    // of a method that carries the attribute are all taken.
                    if ( !fromType || this.comparer.CompareParameterAttributes( selection.MemberAttributes, parameter ).IsSuccessful )
                        selected.Add( parameter );
                }
            }

            // A return value is taken without any characteristic check.
            if ( (selection.Targets & MulticastTargets.ReturnValue) != 0 && method.ReturnParameter != null )
                selected.Add( method.ReturnParameter );
        }

        private void SelectOverridingMethods( MethodDefDeclaration method, List<MetadataDeclaration> selected )
        {
            ITypeHierarchyService typeHierarchy = this.Project.GetService<ITypeHierarchyService>( false );
            if ( typeHierarchy == null || method.DeclaringType == null )
                return;

            IEnumerator<TypeDefDeclaration> derivedTypes = typeHierarchy.GetDerivedTypesEnumerator( method.DeclaringType, true, this.Project.Module );
            while ( derivedTypes.MoveNext() )
            {
                foreach ( MethodDefDeclaration candidate in derivedTypes.Current.Methods )
                {
                    // An override is a virtual method of a derived type with the same name and
                    // pairwise matching parameter types; return types are not compared.
                    if ( candidate.IsVirtual && candidate.Name == method.Name && candidate.Parameters.Count == method.Parameters.Count &&
                         candidate.Parameters.Select( p => p.ParameterType ).SequenceEqual( method.Parameters.Select( p => p.ParameterType ), TypeSignatureComparer.Instance ) )
                        selected.Add( candidate );
                }
            }
        }

        /// <summary>
        /// Lets SequenceEqual compare parameter types with MemberLookup.TypeMatches instead of
        /// reference equality.
        /// </summary>
        private sealed class TypeSignatureComparer : IEqualityComparer<ITypeSignature>
        {
            public static readonly TypeSignatureComparer Instance = new TypeSignatureComparer();

            public bool Equals( ITypeSignature x, ITypeSignature y ) => MemberLookup.TypeMatches( x, y );

            /// <summary>
            /// A constant hash keeps hashing consistent with an equality that is not identity;
            /// every comparison falls through to Equals.
            /// </summary>
            public int GetHashCode( ITypeSignature obj ) => 0;
        }

        private static MulticastTargets GetTypeKind( TypeDefDeclaration type )
        {
            // Interfaces are recognised before the base type is looked at.
            if ( type.IsInterface )
                return MulticastTargets.Interface;

            // A base that is not a named type, or a missing base, gives null and so falls to
            // Class.
            string baseName = type.BaseType is INamedType baseType ? NamedTypeHelper.GetRuntimeName( baseType ) : null;

            switch ( baseName )
            {
                case "System.Enum":
                    return MulticastTargets.Enum;
                case "System.MulticastDelegate":
                    return MulticastTargets.Delegate;
                case "System.ValueType":
                    // A ValueType-derived type named System.Enum counts as a class; any other
                    // ValueType-derived type is a struct.
                    return NamedTypeHelper.GetRuntimeName( type ) == "System.Enum" ? MulticastTargets.Class : MulticastTargets.Struct;
                default:
                    return MulticastTargets.Class;
            }
        }

        /// <summary>
        /// Gets the depth of the element that carries an attribute: the assembly, then types (nested types deeper),
        /// members and parameters; an attribute on a deeper element is applied after (and so overrides) one on an
        /// outer element of the same priority.
        /// </summary>
        private static int GetLevel( MetadataDeclaration element )
        {
            int level = 0;
            // The carrier counts one unless it is a module or assembly, which gives 0; each parent
            // up to one of those adds one more.
            for ( Element cursor = element; cursor != null && !(cursor is ModuleDeclaration) && !(cursor is AssemblyManifestDeclaration); cursor = cursor.Parent )
                level++;

            return level;
        }

        #endregion

        #region Usage

        /// <summary>
        /// The defaults apply when no type in the chain sets a value: all targets, single use, and
        /// default inheritance and characteristics.
        /// </summary>
        private sealed class Usage
        {
            public MulticastTargets ValidOn = MulticastTargets.All;
            public bool AllowMultiple;
            public MulticastInheritance Inheritance;
            public MulticastAttributes TargetTypeAttributes;
            public MulticastAttributes TargetMemberAttributes;
        }

        /// <summary>
        /// Gets the <see cref="MulticastAttributeUsageAttribute"/> of an attribute type, each value from the type or from
        /// its nearest base type that sets it.
        /// </summary>
        private Usage GetUsage( TypeDefDeclaration attributeType )
        {
            if ( this.usages.TryGetValue( attributeType, out Usage usage ) )
                return usage;

            usage = new Usage();
            // Names of the values already taken: the walk goes from the attribute type toward its
            // bases and the first type that sets a value wins.
            HashSet<string> found = new HashSet<string>();

            for ( TypeDefDeclaration cursor = attributeType; cursor != null; cursor = cursor.BaseTypeDef )
            {
                // The usage attribute is recognised by runtime name, so a usage attribute declared
                // on a base type in another module is read too.
                CustomAttributeDeclaration attribute = cursor.CustomAttributes.FirstOrDefault(
                    a => a.Constructor?.DeclaringType is INamedType type &&
                         NamedTypeHelper.GetRuntimeName( type ) == typeof(MulticastAttributeUsageAttribute).FullName );

                if ( attribute == null )
                    continue;

                // Each value comes from the nearest type that sets it: a usage that only sets Inheritance keeps the
                // targets of its base's usage.
                if ( attribute.ConstructorArguments.Count > 0 && found.Add( "ValidOn" ) )
                    usage.ValidOn = (MulticastTargets) Convert.ToInt64( attribute.ConstructorArguments[0].Value.GetRuntimeValue() );

                // A named argument missing on this type leaves the value for a base type to set.
                if ( attribute.NamedArguments["AllowMultiple"] != null && found.Add( "AllowMultiple" ) )
                    usage.AllowMultiple = GetNamedArgument( attribute, "AllowMultiple", false );
                if ( attribute.NamedArguments["Inheritance"] != null && found.Add( "Inheritance" ) )
                    usage.Inheritance = GetNamedArgument( attribute, "Inheritance", MulticastInheritance.None );
                if ( attribute.NamedArguments["TargetTypeAttributes"] != null && found.Add( "TargetTypeAttributes" ) )
                    usage.TargetTypeAttributes = GetNamedArgument( attribute, "TargetTypeAttributes", MulticastAttributes.Default );
                if ( attribute.NamedArguments["TargetMemberAttributes"] != null && found.Add( "TargetMemberAttributes" ) )
                    usage.TargetMemberAttributes = GetNamedArgument( attribute, "TargetMemberAttributes", MulticastAttributes.Default );
            }

            // Cached even when no usage attribute was found, so the defaults are reused without
            // walking the chain again.
            this.usages.Add( attributeType, usage );
            return usage;
        }

        /// <summary>
        /// Returns the default when the argument is absent or its value is null. Enums go through
        /// Int64, so a stored integer of any width becomes the enum; other types go through
        /// Convert.ChangeType.
        /// </summary>
        private static T GetNamedArgument<T>( IAnnotationValue value, string name, T defaultValue )
        {
            object runtimeValue = value.NamedArguments[name]?.Value?.GetRuntimeValue();
            if ( runtimeValue == null )
                return defaultValue;

            if ( typeof(T).IsEnum )
                return (T) Enum.ToObject( typeof(T), Convert.ToInt64( runtimeValue ) );

            return (T) Convert.ChangeType( runtimeValue, typeof(T) );
        }

        #endregion

        /// <summary>
        /// One annotation applied to one element, with the keys that order it within its target and
        /// type group.
        /// </summary>
        private sealed class Candidate
        {
            public IAnnotationInstance Annotation;
            public TypeDefDeclaration AttributeType;
            public Usage Usage;
            public MetadataDeclaration Target;
            public int Priority;
            public bool Exclude;
            public bool Replace;
            public int Level;
            public int Sequence;
        }

        #region Attributes and wildcards

        /// <summary>
        /// Fills each group of characteristics in which no bit is set (meaning "any") with all the bits of the group;
        /// a generation left unset means the user's code: the compiler's closures and state machines are selected only
        /// when asked for.
        /// </summary>
        public static MulticastAttributes CompleteAttributes( MulticastAttributes attributes )
        {
            // Example: Public alone keeps Public and fills every other group, with the generation
            // group set to UserGenerated rather than to all of its bits.
            foreach ( MulticastAttributes group in attributeGroups )
            {
                if ( (attributes & group) == 0 )
                    attributes |= group == MulticastAttributes.AnyGeneration ? MulticastAttributes.UserGenerated : group;
            }

            return attributes;
        }

        /// <summary>
        /// Combines the characteristics that an element allows (<paramref name="declaredAttributes"/>) with those that
        /// an attribute or pointcut asks for: in each group, the asked bits where some are set, else the allowed ones.
        /// </summary>
        public static MulticastAttributes StronglyConstrainedAttributes( MulticastAttributes declaredAttributes, MulticastAttributes attributes )
        {
            MulticastAttributes result = MulticastAttributes.Default;

            // Example: declared Public|Internal and asked Public gives Public for visibility; a
            // scope the request leaves unset takes the declared scope bits.
            foreach ( MulticastAttributes group in attributeGroups )
                result |= (attributes & group) != 0 ? attributes & group : declaredAttributes & group;

            return result;
        }

        /// <summary>
        /// Builds the regular expression of a name pattern given to a multicast property: <c>regex:</c> followed by a
        /// regular expression, or a wildcard pattern (<c>*</c> any sequence, <c>?</c> any character) matching the whole
        /// name.
        /// </summary>
        public static Regex CheckAndBuildWildcard( string pattern, string propertyName, IAnnotationValue annotation, MetadataDeclaration targetElement )
        {
            const string regexPrefix = "regex:";

            // The prefix is matched case-insensitively and the rest is used as written, without
            // anchors, so it can match anywhere in the name.
            if ( pattern.StartsWith( regexPrefix, StringComparison.OrdinalIgnoreCase ) )
                return new Regex( pattern.Substring( regexPrefix.Length ) );

            // Anchored at both ends so a wildcard must cover the whole name. Example: "Foo*" gives
            // ^Foo.*$ and "A.B?" gives ^A\.B.$.
            StringBuilder expression = new StringBuilder( "^" );
            foreach ( char c in pattern )
            {
                switch ( c )
                {
                    case '*':
                        expression.Append( ".*" );
                        break;
                    case '?':
                        expression.Append( '.' );
                        break;
                    default:
                        // Every other character is escaped, so dots and brackets in names match
                        // literally.
                        expression.Append( Regex.Escape( c.ToString() ) );
                        break;
                }
            }

            expression.Append( '$' );
            return new Regex( expression.ToString() );
        }

        #endregion

        /// <summary>
        /// Marks a type with <see cref="HasInheritedAttribute"/>: it carries an attribute that the types deriving from it
        /// inherit.
        /// </summary>
        public void AddHasInheritedAttributeAttribute( TypeDefDeclaration typeDef )
        {
            ModuleDeclaration module = typeDef.Module;
            ITypeSignature attributeType = module.FindType( typeof(HasInheritedAttribute) );

            // The marker is added at most once per type.
            if ( typeDef.CustomAttributes.Contains( (IType) attributeType ) )
                return;

            // The marker is created through its parameterless constructor, resolved in the type's
            // own module.
            typeDef.CustomAttributes.Add( new CustomAttributeDeclaration( module.FindMethod( typeof(HasInheritedAttribute).GetConstructor( Type.EmptyTypes ) ) ) );
        }
    }
}
