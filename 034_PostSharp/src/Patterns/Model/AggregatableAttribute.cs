/*
 * Aspect that makes a class a node in a parent/child object graph. At build time
 * CompileTimeValidate sorts each declared field into child, parent surrogate, parent or other
 * kinds. It stores the results in childInfos and BuildTimeState, and ProvideAdvices turns them
 * into location bindings and deserialization hooks. At run time RuntimeInitializeInstance creates
 * the AggregatableImpl on the canonical aspect, OnAspectsInitialized or OnDeserialization attach
 * existing children, and OnSetValue attaches and detaches values as child fields change. Most
 * IAggregatable and IAttachable members go through CanonicalImpl and throw while
 * initializationStatus is still Uninitialized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Constraints;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Patterns.Model.TypeAdapters;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Model
{
/// <summary>
/// Written and read by the nested Serializer. It conflicts with a second copy of itself on the same
/// target, is ordered after tracing aspects, and multicasts only to user-written classes.
/// </summary>
[Serializer( typeof(AggregatableAttribute.Serializer) )]
[AspectTypeDependency(AspectDependencyAction.Conflict, typeof(AggregatableAttribute))]
[AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.Tracing)]
[PostSharp.Constraints.Internals.HasConstraint]
[MulticastAttributeUsage(MulticastTargets.Class, TargetTypeAttributes = MulticastAttributes.UserGenerated)]
[IntroduceInterface( typeof(IAttachable),
    OverrideAction = InterfaceOverrideAction.Ignore,
    AncestorOverrideAction = InterfaceOverrideAction.Ignore,
    LinesOfCodeAvoided = 0)]
public sealed class AggregatableAttribute : InstanceLevelAspect, IAttachable, IAggregatable, IAdviceProvider, IAggregatableEventRaiser, IAspectProvider, IDeserializationCallback
{
    #region Private members

    /// <summary>
    /// Set only on the aspect that __GetCanonicalAggregatableAttributeMethod returns, in
    /// RuntimeInitializeInstance. Other aspects of the same object reach it through CanonicalImpl.
    /// It is not serialized, so each run-time initialization creates it again.
    /// </summary>
    [PNonSerialized] private AggregatableImpl aggregatableImpl;

    /// <summary>
    /// Type passed to CompileTimeValidate, kept through serialization. OnInstanceConstructed
    /// compares it with the runtime type so that only the aspect on the object's own type replays
    /// OnChildAttached for existing children.
    /// </summary>
    private Type appliedOnType;
    /// <summary>
    /// Indexed by the DeclarationIdentifier.MemberIndex of a child binding. Built in
    /// CompileTimeValidate and serialized, so looking up a field's ChildInfo at run time needs no
    /// reflection.
    /// </summary>
    private ChildInfo[] childInfos;

    /// <summary>
    /// Moves forward only. It goes from Uninitialized to Initialized in RuntimeInitializeInstance,
    /// then to Constructed in OnInstanceConstructed. While Uninitialized, EnsureInitialized throws
    /// and OnSetValue only stores. Child attach/detach callbacks fire only in Constructed, and
    /// OnDeserialization does nothing once Constructed.
    /// </summary>
    [PNonSerialized]
    private InitializationStatus initializationStatus = InitializationStatus.Uninitialized;

    /// <summary>
    /// Results of CompileTimeValidate, read by ProvideAdvices, ProvideAspects,
    /// GetInstrumentedFields and ChildrenFields. It is not serialized, so only the instance that
    /// ran validation holds it.
    /// </summary>
    [PNonSerialized]
    private BuildTimeState buildTimeState;

    /// <summary>
    /// When set, a field whose eligibility stays undecided produces warning COM014, and only for
    /// enumerable types. Without it, the field produces error COM002 and fails validation.
    /// </summary>
    [PNonSerialized]
    private bool legacyMode;

    /// <summary>
    /// One binding per key of buildTimeState.ChildrenFields, imported through ProvideAdvices. It is
    /// null when the type has no child fields, which is why every loop over it checks for null
    /// first.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal( AttributeId = 978884382778800362L )]
    [PNonSerialized]
    public List<ILocationBinding> ChildrenBindings;

    /// <summary>
    /// Bindings to parent fields that do not back automatic properties, followed by parent
    /// automatic properties. OnParentChanged writes the current parent into each of them.
    /// </summary>
    [Internal(AttributeId = 978884379412839731L)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [PNonSerialized]
    public List<ILocationBinding> ParentBindings;

    /// <summary>
    /// Starting relationship for every field before attributes, type analysis or field annotations
    /// override it. In the property loop it also decides parenthood when no attribute does.
    /// </summary>
    private RelationshipKind defaultMemberRelationship;

    /// <summary>
    /// Starting item relationship of every field. AddDynamicAdvice also uses it, with Default
    /// resolved to Child, when the instance itself is a collection or dictionary.
    /// </summary>
    private RelationshipKind defaultItemRelationship;

    /// <summary>
    /// Null means not specified. AttachToParent enforces the surrogate rule only when a value was
    /// given.
    /// </summary>
    private bool? isParentSurrogate;

    /// <summary>
    /// Imported before introductions for serializable targets, so it points at the target's own
    /// OnDeserialization if one exists. It stays null otherwise, and OnDeserialization checks for
    /// that.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884379686799526L)]
    public Action<object> OnDeserializationBaseMethod;

    /// <summary>
    /// Target's OnDeserialization as finally woven. Both OnDeserialization interface
    /// implementations forward to it, so the most derived version runs.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884380781521241L)]
    public Action<object> OnDeserializationMethod;

    /// <summary>
    /// Imported with default order, so calls reach the most derived VisitChildren, including
    /// overrides in subclasses.
    /// </summary>
    [Internal(AttributeId = 978884380687188430L)]
    [ImportMember("VisitChildren", Order = ImportMemberOrder.Default)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Func<ChildVisitor, ChildVisitorOptions, object, bool> VisitChildrenVirtualMethod;

    /// <summary>
    /// VisitChildren as it existed before this aspect's introduction. VisitChildren runs it first,
    /// and it is null when the target had none.
    /// </summary>
    [ImportMember("VisitChildren", Order = ImportMemberOrder.BeforeIntroductions)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884380663977266L)]
    public Func<ChildVisitor, ChildVisitorOptions, object, bool> VisitChildrenBaseMethod;

    /// <summary>
    /// Resolves to the most derived __GetCanonicalAggregatableAttribute of the target. It tells
    /// which aspect instance owns the AggregatableImpl that all aspects of the object share.
    /// </summary>
    [Internal(AttributeId = 978884381727553965L)]
    [ImportMember( "__GetCanonicalAggregatableAttribute", Order = ImportMemberOrder.Default, LinesOfCodeAvoided = 0 )]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [PNonSerialized]
    public Func<AggregatableAttribute> __GetCanonicalAggregatableAttributeMethod;

    /// <summary>
    /// Returned by ref so callers holding a ref local read and update the canonical aspect's field
    /// itself rather than a local copy.
    /// </summary>
    private ref AggregatableImpl CanonicalImpl
    {
        get
        {
            AggregatableAttribute canonicalAggregatableAttribute = this.__GetCanonicalAggregatableAttributeMethod();
            return ref canonicalAggregatableAttribute .aggregatableImpl;
        }
    }

    /// <summary>
    /// Most derived OnParentChanged of the target. It is raised through
    /// IAggregatableEventRaiser.OnParentChanged and skipped when null.
    /// </summary>
    [Internal(AttributeId = 978884381874967058L)]
    [ImportMember("OnParentChanged", Order = ImportMemberOrder.Default)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Action OnParentChangedMethod;

    /// <summary>
    /// OnParentChanged as it existed before introductions. The introduced OnParentChanged calls it
    /// after updating parent locations, if it exists.
    /// </summary>
    [Internal(AttributeId = 978884383083109986L)]
    [ImportMember("OnParentChanged", Order = ImportMemberOrder.BeforeIntroductions)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Action OnParentChangedBaseMethod;

    /// <summary>
    /// Most derived OnAncestorChanged, raised through IAggregatableEventRaiser.
    /// </summary>
    [ImportMember( "OnAncestorChanged", Order = ImportMemberOrder.Default )]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884379036972195L)]
    public Action<AncestorChangedEventArgs> OnAncestorChangedMethod;

    /// <summary>
    /// Target's OnChildAttached. It is called when existing children are replayed and, once
    /// Constructed, for each new attach.
    /// </summary>
    [ImportMember( "OnChildAttached", Order = ImportMemberOrder.Default )]
    [Internal(AttributeId = 978884380616324143L)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Action<object, ChildInfo> OnChildAttachedMethod;

    /// <summary>
    /// Target's OnChildDetached, called only once Constructed.
    /// </summary>
    [ImportMember( "OnChildDetached", Order = ImportMemberOrder.Default )]
    [Internal(AttributeId = 978884382389314294L)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Action<object, ChildInfo> OnChildDetachedMethod;
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes an new <see cref="AggregatableAttribute"/> instance.
    /// </summary>
    public AggregatableAttribute()
    {
        // Default on both relationships means that, when no attribute applies, the field's type
        // adapter decides, as CompileTimeValidate shows.
        this.DefaultItemRelationship = RelationshipKind.Default;
        this.DefaultMemberRelationship = RelationshipKind.Default;
        // The serialization constructor skips this, so aspects created by Serializer carry no
        // BuildTimeState.
        this.buildTimeState = new BuildTimeState();
    }

    internal AggregatableAttribute(Func<IEnumerable<AspectInstance>> aspectProvider)
        : this()
    {
        // ProvideAspects returns whatever this provider yields.
        this.buildTimeState.AspectProvider = aspectProvider;
    }

    /// <summary>Gets or sets the default <see cref="RelationshipKind" /> to use for all object-valued fields to which the aspect applies.</summary>
    public RelationshipKind DefaultMemberRelationship
    {
        get { return this.defaultMemberRelationship; }
        set { this.defaultMemberRelationship = value; }
    }

    /// <summary>Gets the default <see cref="RelationshipKind" /> to use for all items in collection-valued fields to which the aspect applies.</summary>
    public RelationshipKind DefaultItemRelationship
    {
        get { return this.defaultItemRelationship; }
        set { this.defaultItemRelationship = value; }
    }

    /// <summary>Gets a value of a property <see cref="IsParentSurrogate" />, although only if it was explicitly set.</summary>
    public bool IsParentSurrogate
    {
        // Returns false when the value was never set.
        get { return this.isParentSurrogate.GetValueOrDefault(); }
        set { this.isParentSurrogate = value; }
    }

    /// <summary>Gets a value indicating whether the property <see cref="IsParentSurrogate" /> was explicitly set. When this value is <c>false</c>,
    /// the semantic of parent surrogate depends on the current context.</summary>
    public bool IsParentSurrogateSpecified
    {
        get { return this.isParentSurrogate.HasValue; }
    }

    /// <summary>
    /// Scans the assembly that declares the target type through TypeAnalyzer, as
    /// CompileTimeValidate also does at build time.
    /// </summary>
    public override void RuntimeInitialize(Type type)
    {
        base.RuntimeInitialize(type);
        TypeAnalyzer.Instance.ScanAssembly(ReflectionApiWrapper.GetAssembly(type));
    }

    /// <summary>
    /// For a clone, child-like fields and every parent location are reset to their defaults, so the
    /// clone does not share the source's children or parent. Only the canonical aspect then creates
    /// the AggregatableImpl, with itself as attacher state and Child as the relationship.
    /// </summary>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    [InitializeAspectInstanceAdvice]
    public void RuntimeInitializeInstance(AspectInitializationReason reason)
    {
        // If this object is a clone, clear children and parents.

        if (reason == AspectInitializationReason.Clone)
        {
            if (this.ChildrenBindings != null)
            {
                foreach (ILocationBinding binding in this.ChildrenBindings)
                {
                    // Reference fields keep their copied value; only the three owning kinds are
                    // cleared.
                    RelationshipKind relationship = this.childInfos[binding.DeclarationIdentifier.MemberIndex].RelationshipInfo.Relationship;
                    if (relationship == RelationshipKind.Child ||
                        relationship == RelationshipKind.ParentSurrogate ||
                        relationship == RelationshipKind.ChildOrParentSurrogate)
                    {
                        object instance = this.Instance;
                        // ResetValueAction writes default(TValue) through the typed binding, so
                        // the reset works for any field type without knowing it here.
                        binding.Execute<object>(ResetValueAction.Instance, ref instance );
                    }
                }
            }

            if (this.ParentBindings != null)
            {
                foreach (ILocationBinding binding in this.ParentBindings)
                {
                    object instance = this.Instance;
                    binding.Execute<object>(ResetValueAction.Instance, ref instance);
                }
            }
        }

        // The object is the canonical aggregatable attribute if it's applied to the type itself,
        // so the Attacher is set to itself. All objects that delegate have the current attribute
        // set as the context.
        if (this == this.__GetCanonicalAggregatableAttributeMethod())
            this.aggregatableImpl = new AggregatableImpl(this.Instance, new AttacherInstance(this, Attacher.Instance), this, RelationshipKind.Child );

        // Initialized lets IAggregatable members run, but child attach/detach callbacks stay
        // suppressed until Constructed.
        this.initializationStatus = InitializationStatus.Initialized;
    }

    /// <summary>
    /// Does nothing for deserialization, where OnDeserialization attaches children once field
    /// values are restored. For Constructor it leaves OnInstanceConstructed to its own advice; for
    /// any other reason it calls it directly.
    /// </summary>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    [OnAspectsInitializedAdvice]
    public void OnAspectsInitialized( AspectInitializationReason reason )
    {
        if ( reason == AspectInitializationReason.Deserialize )
            return;

        // Values written while Uninitialized were only stored by OnSetValue, so they are attached
        // here.
        this.AttachAllChildren();
        
        if ( reason != AspectInitializationReason.Constructor )
            this.OnInstanceConstructed();
    }

    /// <summary>
    /// Runs OnAdding on the canonical impl for each non-null child field value, skipping nulls. For
    /// value-type locations it also runs OnChildAttached and writes the boxed value back into the
    /// field.
    /// </summary>
    private void AttachAllChildren()
    {
        if ( this.ChildrenBindings != null  )
        {
            ref AggregatableImpl impl = ref this.CanonicalImpl;

            foreach ( ILocationBinding binding in this.ChildrenBindings)
            {
                Object value = binding.GetValue(this.Instance);
                if (value == null)
                {
                    continue;
                }
                ChildInfo childInfo = this.childInfos[binding.DeclarationIdentifier.MemberIndex];
                // The payload returned here is what OnChildAttached receives.
                object payload = impl.OnAdding(value, childInfo );

                if ( ReflectionApiWrapper.IsValueType( binding.LocationType ) )
                {
                    impl.OnChildAttached(payload, value, childInfo );
                    binding.SetValue(this.Instance, value);
                }
            }
        }
    }

    /// <summary>
    /// Joins the declaring type's full name and the member name, e.g. "App.Order.Lines".
    /// </summary>
    private static string GetBindingFullName(ILocationBinding binding)
    {
        return ReflectionApiWrapper.FullName(binding.LocationInfo.DeclaringType) + "." + binding.LocationInfo.Name;
    }

    /// <summary>
    /// Build-time pass. It classifies each selectable declared instance field, or the automatic
    /// property it backs, then each automatic property, and records the results in childInfos and
    /// buildTimeState. It returns false only for COM001 (several attributes) and COM002 (undecided
    /// eligibility outside legacy mode). COM004, COM007 and COM009 are reported but leave the
    /// result unchanged.
    /// </summary>
    public override bool CompileTimeValidate(Type type)
    {
        this.appliedOnType = type;

        // ProvideAspects checks this flag.
        this.buildTimeState.Initialized = true;
        TypeAnalyzer.Instance.ScanAssembly(ReflectionApiWrapper.GetAssembly(type));

        // Maps each child field to its ChildInfo by declaration identifier; ToArray at the end
        // produces childInfos.
        DeclarationIdentifierArrayBuilder<ChildInfo> childInfoBuilder = new DeclarationIdentifierArrayBuilder<ChildInfo>();

        bool success = true;

        // Visit the fields declared by the type.
        foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public |
                                                   BindingFlags.NonPublic))
        {
            // Fields that ReflectionHelper marks as not selectable get no ChildInfo and no binding
            // at all.
            if (ReflectionHelper.GetSemanticInfo(field).IsSelectable)
            {
               
                // When the field backs an automatic property, attributes are read from the
                // property, messages point at it, and the property's name is reported.
                PropertyInfo foundProperty = field.GetAutomaticProperty(false);
                MemberInfo propertyOrField;
                string name;
                bool isAutomatic;
                if (foundProperty != null)
                {
                    propertyOrField = foundProperty;
                    name = foundProperty.Name;
                    isAutomatic = true;
                }
                else
                {
                    propertyOrField = field;
                    name = field.Name;
                    isAutomatic = false;
                }

                // Check conditions (build-time)
                RelationshipKind relationship = this.DefaultMemberRelationship;
                RelationshipKind itemsRelationship = this.DefaultItemRelationship;
                bool checkEligibility = false;
                bool disableBuildTimeRelationshipValidation = false;
                bool propagateBehavior = true;
                IList<MemberRelationshipAttribute> attributes =
                    ReflectionSearch.GetCustomAttributesOnTarget<MemberRelationshipAttribute>(
                        propertyOrField, ReflectionSearchOptions.IncludeDerivedTypes);

                // The adapter for the declared field type gives the relationship kinds that type
                // allows; attributes are checked against this value.
                TypeAdapter fieldAdapter = TypeAnalyzer.Instance.GetTypeAdapter(field.FieldType);
                RelationshipKind eligibleRelationship = fieldAdapter.EligibleRelationshipKind;

                // With no attribute, the field type decides. Child forces Child. ParentSurrogate
                // and ChildOrParentSurrogate keep the default relationship but still need
                // confirmation. Any other kind is taken as is and recorded through
                // PushFieldAnnotation.
                if (attributes.Count == 0)
                {
                    if (eligibleRelationship == RelationshipKind.ParentSurrogate)
                    {
                        checkEligibility = true;
                    }
                    else if (eligibleRelationship == RelationshipKind.Child)
                    {
                        checkEligibility = true;
                        relationship = eligibleRelationship;
                    }
                    else if (eligibleRelationship == RelationshipKind.ChildOrParentSurrogate)
                    {
                        checkEligibility = true;
                    }
                    else
                    {
                        checkEligibility = false;
                        relationship = eligibleRelationship;
                        TypeAnalyzer.Instance.PushFieldAnnotation(field, relationship,
                                                                  fieldAdapter.GetType());
                    }

                    // Check field annotations.
                    if (checkEligibility)
                    {
                        // A stored field annotation supplies relationship, item relationship and
                        // propagation, and settles eligibility.
                        RelationshipInfo? fieldAnnotation =
                            TypeAnalyzer.Instance.GetFieldRelationshipInfo(field);

                        if (fieldAnnotation.HasValue)
                        {
                            relationship = fieldAnnotation.Value.Relationship;
                            itemsRelationship = fieldAnnotation.Value.ItemsRelationship;
                            propagateBehavior = fieldAnnotation.Value.PropagateBehaviors;
                            checkEligibility = false;
                        }
                    }
                }
                else if (attributes.Count == 1)
                {
                    // A single attribute settles eligibility; it is then checked against the
                    // type's kinds.
                    checkEligibility = false;

                    // COM004: a relationship attribute on a field whose type allows no
                    // relationship. The field is skipped.
                    if (eligibleRelationship == RelationshipKind.Default)
                    {
                        CommonMessageSource.Instance.Write( MessageLocation.Of(propertyOrField), SeverityType.Error,
                            "COM004", attributes[0].GetType().Name, propertyOrField );
                        continue;
                    }

                    ChildAttribute childAttribute = attributes[0] as ChildAttribute;
                    if (childAttribute != null)
                    {
                        // A requested ChildOrParentSurrogate is kept only when the type allows
                        // both. Otherwise the type's own kind wins: for example, on a type
                        // eligible only as Child the result is Child.
                        RelationshipKind attributeRelationship = childAttribute.GetRelationshipKind();

                        if (attributeRelationship == RelationshipKind.ChildOrParentSurrogate)
                        {
                            if ( eligibleRelationship == RelationshipKind.ChildOrParentSurrogate  )
                            {
                                relationship = attributeRelationship;
                            }
                            else
                            {
                                relationship = eligibleRelationship;
                            }
                        }
                        else
                        {
                            // Flag test: if the requested kind has any bit missing from the
                            // eligible kinds, COM007 is reported and the field is skipped.
                            // Otherwise the requested kind is used.
                            if ((attributeRelationship & eligibleRelationship) != attributeRelationship &&
                                eligibleRelationship != RelationshipKind.Default)
                            {
                                CommonMessageSource.Instance.Write(MessageLocation.Of(propertyOrField),
                                                                   SeverityType.Error,
                                                                   "COM007",
                                                                   propertyOrField);
                                continue;
                            }
                            else
                            {
                                relationship = attributeRelationship;
                            }
                        }

                        // Item relationship from the attribute replaces the default only when it
                        // is not Default.
                        if (childAttribute.ItemsRelationship != RelationshipKind.Default)
                            itemsRelationship = childAttribute.ItemsRelationship;

                        disableBuildTimeRelationshipValidation = childAttribute.DisableBuildTimeValidation;
                        // Build-time validation can be switched off per field, and propagation is
                        // the inverse of DisableBehaviorPropagation.
                        propagateBehavior = !childAttribute.DisableBehaviorPropagation;
                    }
                    else if ( attributes[0] is ReferenceAttribute)
                    {
                        // Reference and Parent attributes set the relationship directly, with no
                        // check against the type.
                        relationship = RelationshipKind.Reference;
                    }
                    else if (attributes[0] is ParentAttribute)
                    {
                        relationship = RelationshipKind.Parent;
                    }
                }
                else
                {
                    // COM001: several relationship attributes on one member. The member is skipped
                    // and validation fails.
                    CommonMessageSource.Instance.Write(MessageLocation.Of(propertyOrField), SeverityType.Error, "COM001",
                                                       propertyOrField);
                    success = false;
                    continue;
                }

                // Check eligibility
                if (checkEligibility)
                {
                    // Reached only when neither the type nor an annotation nor an attribute
                    // confirmed the field.
                    if (legacyMode)
                    {
                        if (typeof (IEnumerable).IsAssignableFrom(field.FieldType))
                        {
                            CommonMessageSource.Instance.Write(MessageLocation.Of(propertyOrField), SeverityType.Warning,
                                                               "COM014", propertyOrField.DeclaringType, name);
                        }
                    }
                    else
                    {
                        // COM002: the relationship of the member must be stated explicitly.
                        // Validation fails.
                        CommonMessageSource.Instance.Write(MessageLocation.Of(propertyOrField), SeverityType.Error,
                                                           "COM002",
                                                           propertyOrField.DeclaringType, name);
                        success = false;
                    }
                }

                // Process attributes.
                switch (relationship)
                {
                    // Only plain fields are recorded here. Parent automatic properties are picked
                    // up in the property loop, so their backing fields are not bound a second
                    // time.
                    case RelationshipKind.Parent:
                        if (!isAutomatic)
                            this.buildTimeState.ParentFields.Add(field);

                        break;

                    case RelationshipKind.Child:
                    case RelationshipKind.ParentSurrogate:
                    case RelationshipKind.ChildOrParentSurrogate:
                        // Stays true unless propagation had to be forced on below.
                        bool onlyReportAbsenceOfPropagatorInWarnings = true;

                        // Propagation cannot be switched off for collection fields. It is turned
                        // back on, and the warnings-only flag passed into RelationshipInfo is
                        // cleared.
                        if (!propagateBehavior && typeof(ICollection).IsAssignableFrom(field.FieldType))
                        {
                            
                            propagateBehavior = true;
                            onlyReportAbsenceOfPropagatorInWarnings = false;
                        }
              

                        // COM009: a readonly value-type child field. AttachAllChildren writes
                        // value-type children back after attaching, which a readonly field does
                        // not allow.
                        if (ReflectionApiWrapper.IsValueType(field.FieldType) && field.IsInitOnly)
                        {
                            CommonMessageSource.Instance.Write( MessageLocation.Of(propertyOrField), SeverityType.Error, "COM009", propertyOrField );
                        }


                        // The same ChildInfo goes into the index array used at run time and into
                        // ChildrenFields, which the advices use.
                        ChildInfo childInfo = new ChildInfo(field, new RelationshipInfo(itemsRelationship, relationship, propagateBehavior, onlyReportAbsenceOfPropagatorInWarnings), disableBuildTimeRelationshipValidation);
                        childInfoBuilder.Add(field, childInfo);
                        this.buildTimeState.ChildrenFields.Add(field, childInfo);

                        break;
                }
            }
        }

        // Analyze properties of the current type.


        foreach (PropertyInfo property in
            type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Only automatic properties are considered. One with a single ParentAttribute becomes
            // a parent location, and when DefaultMemberRelationship is Parent, every automatic
            // property does.
            RelationshipKind relationship = this.DefaultMemberRelationship;

            IList<MemberRelationshipAttribute> propertyAttributes =
                ReflectionSearch.GetCustomAttributesOnTarget<MemberRelationshipAttribute>(
                    property, ReflectionSearchOptions.IncludeDerivedTypes);

            if (property.IsAutomaticProperty())
            {
                if (propertyAttributes.Count == 1 && propertyAttributes[0] is ParentAttribute)
                    relationship = RelationshipKind.Parent;


                // Process attributes.
                switch (relationship)
                {
                    case RelationshipKind.Parent:
                        this.buildTimeState.ParentProperties.Add(property);
                        break;
                }
            }
        }

        // The array is serialized, so run-time lookups by MemberIndex use this result.
        this.childInfos = childInfoBuilder.ToArray();

        return success;
    }

    /// <summary>
    /// Cached once, so OnInstanceConstructed does not create a delegate per object.
    /// </summary>
    private static readonly ChildVisitor invokeOnChildAttachedDelegate = InvokeOnChildAttached;

    /// <summary>
    /// Forwards each visited child to the target's OnChildAttached and returns true, so the visit
    /// goes through all children.
    /// </summary>
    private static bool InvokeOnChildAttached(object child, ChildInfo childInfo, object state)
    {
        ((AggregatableAttribute) state).OnChildAttachedMethod(child, childInfo);
        return true;
    }

    /// <summary>
    /// Installs dynamic advice when the instance is a collection or dictionary. It then replays
    /// OnChildAttached for existing children, parent surrogates included, under upgradable-read
    /// access, and finally moves to Constructed so later attach/detach events are raised.
    /// </summary>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    [Internal(AttributeId = 978884379978866609L)]
    [OnInstanceConstructedAdvice]
    public void OnInstanceConstructed()
    {
        this.AddDynamicAdvice();

        // When base and derived classes each carry the aspect, only the one applied on the
        // object's own type (compared by generic definition) replays the children.
        if (this.appliedOnType == ReflectionApiWrapper.GetTypeDefinition(this.Instance.GetType()))
        {
            this.VisitChildrenVirtualMethod(invokeOnChildAttachedDelegate, ChildVisitorOptions.IncludeParentSurrogates | ChildVisitorOptions.AcquireUpgradableReaderAccess, this);
        }

        this.initializationStatus = InitializationStatus.Constructed;
    }

    /// <summary>
    /// Both checks are independent. The advice treats items with DefaultItemRelationship (Default
    /// resolved to Child) and passes this aspect as attacher state.
    /// </summary>
    private void AddDynamicAdvice()
    {
        
        if (this.Instance is IDynamicallyAdvisableCollection collection1)
           AggregatableServices.Advice(collection1, new RelationshipInfo( this.DefaultItemRelationship.ResolveDefault( RelationshipKind.Child ), RelationshipKind.ChildOrParentSurrogate ), Attacher.Instance, this);

        if (this.Instance is IDynamicallyAdvisableDictionary collection)
            AggregatableServices.Advice(collection, new RelationshipInfo(this.DefaultItemRelationship.ResolveDefault(RelationshipKind.Child), RelationshipKind.ChildOrParentSurrogate), Attacher.Instance, this);
    }

    /// <summary>
    /// Both OnDeserialization entry points go through the imported delegate, so the target's woven
    /// OnDeserialization runs either way.
    /// </summary>
    [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut)]
    void IAttachable.OnDeserialization(object sender)
    {
        this.OnDeserializationMethod(sender);
    }

    void IDeserializationCallback.OnDeserialization( object sender )
    {
        this.OnDeserializationMethod(sender);
    }

    /// <summary>
    /// If the aggregatable aspect is applied at class level, this method is the first one called by the deserialization code. Do not call this method.
    /// </summary>
    /// <param name="context"></param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884379000741552L)]
    public void OnDeserialized( StreamingContext context )
    {
    }

    /// <summary>
    /// Introduced into serializable targets. It returns at once when already Constructed, so
    /// repeated callbacks do the work only once. Otherwise it runs the target's own handler, lets
    /// each child finish its own deserialization, then attaches children and completes
    /// construction.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884379520180687L)]
    public void OnDeserialization(object sender)
    {
        if (this.initializationStatus == InitializationStatus.Constructed)
        {
            return;
        }

        // Call the base method.
        if (this.OnDeserializationBaseMethod != null)
            this.OnDeserializationBaseMethod(sender);

        // Call the .OnDeserialization method on serialized children (i.e. the children attached
        // by the current instance of the aspect).
        if (this.ChildrenBindings != null)
        {
            foreach (ILocationBinding binding in this.ChildrenBindings)
            {
                object child = binding.GetValue(this.Instance);
                if (child != null)
                {
                    // IAttachable is preferred, and IDeserializationCallback is used only
                    // otherwise, so a child implementing both is called once.
                    IAttachable attachableChild = child as IAttachable;
                    if (attachableChild != null)
                    {
                        attachableChild.OnDeserialization(sender);
                    }
                    else
                    {
                        IDeserializationCallback deserializationCallback = child as IDeserializationCallback;

                        if (deserializationCallback != null)
                        {
                            deserializationCallback.OnDeserialization(sender);
                        }
                    }
                }
            }
        }

        // Attaching happens after the children have finished deserializing.
        this.AttachAllChildren();

        this.OnInstanceConstructed();
    }

    /// <summary>
    /// Guards members that need the AggregatableImpl; Initialized and Constructed both pass.
    /// </summary>
    private void EnsureInitialized()
    {
        if (initializationStatus == InitializationStatus.Uninitialized)
            throw new InvalidOperationException("The Aggregatable aspect has not been initialized yet.");
    }

    /// <summary>
    /// Visits all child objects. Do not call this method but use <see cref="AggregatableServices.VisitChildren(object,ChildVisitor,ChildVisitorOptions,object)"/>
    /// instead.
    /// </summary>
    /// <param name="visitor"></param>
    /// <param name="options"></param>
    /// <param name="state"></param>
    /// <returns></returns>
    [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
    bool IAggregatable.VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
    {
        // Goes through the imported virtual, so subclass overrides and base visits take part.
        this.EnsureInitialized();
        return this.VisitChildrenVirtualMethod(visitor, options, state);
    }

    /// <summary>
    /// Walks ChildrenBindings in order and gives each non-null value to visitor. A false result
    /// from the visitor or a nested visit stops the walk and returns false. Parent surrogates are
    /// passed to visitor only with IncludeParentSurrogates. Their own children are visited unless
    /// ExcludeIndirectChildren is set or the field's item relationship lacks Child.
    /// </summary>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    [Internal(AttributeId = 978884381249278125L)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.OverrideOrFail, LinesOfCodeAvoided = 0, Visibility = Visibility.Family )]
    public bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object state )
    {
        if ( ChildrenBindings != null )
        {
            
            int count = ChildrenBindings.Count;
            object instance = this.Instance;

            for (int i = 0; i < count; i++)
            {
                ILocationBinding childBinding = ChildrenBindings[i];

                // MemberIndex of the binding selects the ChildInfo built for that field at
                // validation.
                ChildInfo childInfo = childInfos[childBinding.DeclarationIdentifier.MemberIndex];
                Object child = childBinding.GetValue(ref instance, null);
                if (child != null)
                {
                    // If the child is inherently an aggregatable object, use its own ability to detect the aggregation model being used.
                    // Otherwise, fallback to the child type analyzer.
                    TypeAdapter adapter = null;
                    IAggregatable aggregatable = null;

                    RelationshipKind childRelationship = childInfo.RelationshipInfo.Relationship;
                    // For a ChildOrParentSurrogate field, the actual kind comes from the value:
                    // its own ParentRelationship, or else its runtime type's adapter, where a tie
                    // goes to ParentSurrogate.
                    if ( childRelationship == RelationshipKind.ChildOrParentSurrogate)
                    {
                        aggregatable = child.QueryInterface<IAggregatable>(false);
                        if( aggregatable != null)
                        {
                            childRelationship = aggregatable.ParentRelationship;
                        }
                        else
                        {
                            adapter = TypeAnalyzer.Instance.GetTypeAdapter(child.GetType());
                            childRelationship = adapter.EligibleRelationshipKind;

                            if (childRelationship == RelationshipKind.ChildOrParentSurrogate)
                            {
                                // If the type can be both child and parent surrogate, chose parent surrogate.
                                childRelationship = RelationshipKind.ParentSurrogate;
                            }
                        }
                    }

                    // Example: a list field whose value turns out to be a ParentSurrogate and
                    // whose items are Child. Without IncludeParentSurrogates the list itself is
                    // not passed to visitor, but its items are, through the list's IAggregatable
                    // or its adapter.
                    if (childRelationship == RelationshipKind.ParentSurrogate )
                    {
                        if ((options & ChildVisitorOptions.IncludeParentSurrogates) != 0)
                        {
                            // Include this child.
                            if (!visitor(child, childInfo, state))
                                return false;
                        }

                        if ((options & ChildVisitorOptions.ExcludeIndirectChildren) == 0)
                        {
                            if ((childInfo.RelationshipInfo.ItemsRelationship & RelationshipKind.Child) != 0)
                            {
                                // Include children of this child.
                                aggregatable = aggregatable ?? child.QueryInterface<IAggregatable>(false);
                                if (aggregatable != null)
                                {
                                    if (!aggregatable.VisitChildren(visitor, options, state))
                                        return false;
                                }
                                else
                                {
                                    adapter = adapter ?? TypeAnalyzer.Instance.GetTypeAdapter(child.GetType());
                                    adapter.VisitChildren(child, visitor, options, state);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Child or direct children, visit them.
                        if (!visitor(child, childInfo, state))
                            return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Visits all child objects. This 
    /// method
    /// is thread-safe
    /// </summary>
    /// <param name="visitor"></param>
    /// <param name="options"></param>
    /// <param name="state"></param>
    /// <returns></returns>
    [Internal(AttributeId = 978884381637557771L)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.OverrideOrFail, LinesOfCodeAvoided = 0, Visibility = Visibility.Family )]
    [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
    public bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
    {
        // Visits under a read lock in a fixed order: the pre-existing VisitChildren, then this
        // aspect's fields, then any IAggregatable advice on the instance. The token is disposed in
        // finally, on early return and on exception too.
        this.EnsureInitialized();

        ConcurrentAccessToken token = ConcurrentAccessToken.Null;
        try
        {
            // Lock this target object.
            IThreadAware threadAware = this.Instance as IThreadAware;
            if (threadAware != null)
            {
                ObjectAccessLevel lockingLevel;
                // Upgradable access is requested only when asked for and the controller is not
                // read-only; otherwise plain Reader access is used.
                if ((options & ChildVisitorOptions.AcquireUpgradableReaderAccess) != 0 &&
                    !threadAware.ConcurrencyController.IsReadOnly)
                    lockingLevel = ObjectAccessLevel.UpgradableReader;
                else
                    lockingLevel = ObjectAccessLevel.Reader;

                threadAware.AcquireAccess(lockingLevel, ref token);
            }

            // The base runs first, so inherited children are visited before this type's own.
            if (this.VisitChildrenBaseMethod != null)
            {
                if (!this.VisitChildrenBaseMethod(visitor, options, state))
                    return false;
            }

            if (!this.VisitChildrenCore(visitor, options, state))
                return false;

            // Children managed by dynamic advice, such as a collection's items, are visited last.
            IDynamicallyAdvisable dynamicallyAdvisable = this.Instance as IDynamicallyAdvisable;
            if (dynamicallyAdvisable != null)
            {
                IAggregatable aggregatableAspect = dynamicallyAdvisable.QueryAdvice<IAggregatable>();

                if (aggregatableAspect != null)
                {
                    if (!aggregatableAspect.VisitChildren(visitor, options, state))
                        return false;
                }
            }

            return true;
        }
        finally
        {
            token.Dispose();
        }
    }

    /// <summary>
    /// Gets the current parent of this object.
    /// </summary>
    /// <exception cref="InvalidOperationException">If this method is called before the <see cref="AggregatableAttribute">Aggregatable</see> aspect has been initialized.</exception>
    object IAggregatable.Parent
    {
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        get
        {
            this.EnsureInitialized();
            // Read from the canonical impl, so every aspect of the object reports the same parent.
            return this.CanonicalImpl.Parent;
        }
    }

    RelationshipKind IAggregatable.ParentRelationship
    {
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        get
        {
            this.EnsureInitialized();
            // Same canonical impl as Parent.
            return this.CanonicalImpl.ParentRelationship;
        }
    }

    /// <summary>
    /// When IsParentSurrogate was specified, true forbids attaching as Child and false forbids
    /// ParentSurrogate; ChildOrParentSurrogate passes either way. Dynamic IAggregatable advice on
    /// the instance takes over the attach when present. Otherwise the canonical impl records the
    /// parent.
    /// </summary>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
    {
        this.EnsureInitialized();

        if (this.IsParentSurrogateSpecified)
        {
            if (this.IsParentSurrogate)
            {
                if (relationshipInfo.Relationship == RelationshipKind.Child)
                    throw new InvalidOperationException(
                        "The object cannot be attached as a child because its AggregatableAttribute.IsParentSurrogate property is set to true.");
            }
            else
            {
                if (relationshipInfo.Relationship == RelationshipKind.ParentSurrogate)
                    throw new InvalidOperationException(
                        "The object cannot be attached as a parent surrogate because its AggregatableAttribute.IsParentSurrogate property is set to false.");
            }
        }

        IDynamicallyAdvisable gA = this.Instance as IDynamicallyAdvisable;
        if (gA != null)
        {
            IAggregatable traceableAspect = gA.QueryAdvice<IAggregatable>();
            if (traceableAspect != null)
            {
                return ((IAttachable) traceableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
            }
        }

        // IsParentSurrogate is false when unspecified.
        return this.CanonicalImpl.AttachToParent(new AttacherInstance(attacherState,attacher), relationshipInfo, this.IsParentSurrogate);
    }

    /// <summary>
    /// Same delegation as AttachToParent: dynamic advice first, otherwise the canonical impl.
    /// </summary>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    bool IAttachable.DetachFromParent()
    {
        this.EnsureInitialized();

        IDynamicallyAdvisable gA = this.Instance as IDynamicallyAdvisable;
        if (gA != null)
        {
            IAggregatable traceableAspect = gA.QueryAdvice<IAggregatable>();
            if (traceableAspect != null)
            {
                return ((IAttachable) traceableAspect).DetachFromParent();
            }
        }

        return this.CanonicalImpl.DetachFromParent();
    }

    /// <summary>
    /// Stateless singleton that routes IAttacher and IAggregatableImpl calls to the
    /// aggregatableImpl field of the AggregatableAttribute passed as state. It reads that aspect's
    /// own field, not CanonicalImpl.
    /// </summary>
    private sealed class Attacher : IAggregatableImpl, IAttacher
    {
        private Attacher()
        {
        }

        object IAttacher.GetNode(object state)
        {
            // The node is the target object, not the aspect.
            return ((AggregatableAttribute)state).Instance;
        }

        void IAttacher.OnChildAttached(object state, object parent, object child, ChildInfo childInfo)
        {
            ((AggregatableAttribute) state).aggregatableImpl.OnChildAttached(parent, child, childInfo);
        }

        void IAttacher.OnChildDetached(object state, object parent, object child, ChildInfo childInfo)
        {
            ((AggregatableAttribute)state).aggregatableImpl.OnChildDetached(parent, child, childInfo);
        }

        object IAttacher.AttachChild(object state, object child, ChildInfo childInfo)
        {
            return ((AggregatableAttribute) state).aggregatableImpl.AttachChild(child, childInfo);
        }

        object IAttacher.DetachChild(object target, object child, ChildInfo childInfo)
        {
            return ((AggregatableAttribute)target).aggregatableImpl.DetachChild(child, childInfo);
        }

        RelationshipKind IAggregatableImpl.GetParentRelationship(object state)
        {
            return ((AggregatableAttribute) state ).aggregatableImpl.ParentRelationship;
        }

        object IAggregatableImpl.GetParent(object state)
        {
            return ((AggregatableAttribute) state ).aggregatableImpl.Parent;
        }

        void IAggregatableImpl.AddParentChangedHandler(object state, EventHandler onParentChanged)
        {
            ((AggregatableAttribute) state).aggregatableImpl.ParentChanged += onParentChanged;
        }

        void IAggregatableImpl.RemoveParentChangedHandler(object state, EventHandler onParentChanged)
        {
            ((AggregatableAttribute) state).aggregatableImpl.ParentChanged -= onParentChanged;
        }

        void IAggregatableImpl.AddAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged)
        {
            ((AggregatableAttribute) state).aggregatableImpl.AncestorChanged += onAncestorChanged;
        }

        void IAggregatableImpl.RemoveAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged)
        {
            ((AggregatableAttribute) state).aggregatableImpl.AncestorChanged -= onAncestorChanged;
        }

        object IAggregatableImpl.OnAdding(object state, object item, ChildInfo childInfo)
        {
            return ((AggregatableAttribute) state).aggregatableImpl.OnAdding(item, childInfo);
        }

        object IAggregatableImpl.OnRemoving(object state, object item, ChildInfo childInfo)
        {
            return ((AggregatableAttribute) state).aggregatableImpl.OnRemoving(item, childInfo);
        }

        bool IAggregatableImpl.AttachToParent(object state, AttacherInstance attacher, RelationshipInfo relationship)
        {
            var aggregatable = (AggregatableAttribute)state;
            // Uses the state aspect's IsParentSurrogate, which is false when unspecified.
            return aggregatable.aggregatableImpl.AttachToParent(attacher, relationship, aggregatable.IsParentSurrogate);
        }

        bool IAggregatableImpl.DetachFromParent(object state)
        {
            return ((AggregatableAttribute) state).aggregatableImpl.DetachFromParent();
        }

        /// <summary>
        /// Shared by every aspect; all per-object data comes through the state argument.
        /// </summary>
        public static readonly Attacher Instance = new Attacher();
    }

    /// <summary>
    /// Introduced as virtual and not introduced where the target already has it. An aspect whose
    /// import resolves to another aspect's method therefore shares that aspect's AggregatableImpl
    /// and creates none of its own.
    /// </summary>
    [CopyCustomAttributes(typeof(InternalAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.Ignore, LinesOfCodeAvoided = 0, Visibility = Visibility.Family )]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Internal(AttributeId = 978884382239149128L)]
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    [Internal(AttributeId = 978884381224616992L)]
    public AggregatableAttribute __GetCanonicalAggregatableAttribute()
    {
        return this;
    }

    [Internal(AttributeId = 978884379231943558L)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.Ignore, LinesOfCodeAvoided = 0, Visibility = Visibility.Family )]
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    public void OnAncestorChanged(AncestorChangedEventArgs args)
    {
        this.EnsureInitialized();
        // Forwards to the canonical impl, so ancestor changes are handled once per object.
        this.CanonicalImpl.OnAncestorChanged(args);
    }

    /// <summary>
    /// Method called after this object's parent has changed. Not used when the aspect is not applied at class level.
    /// This method is thread-safe. 
    /// </summary>
    [Internal(AttributeId = 978884380582317755L)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.OverrideOrFail, LinesOfCodeAvoided = 0, Visibility = Visibility.Family )]
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    public void OnParentChanged()
    {
        // Under write access, it copies impl.Parent into each parent location whose value differs,
        // then calls the pre-existing OnParentChanged. Without parent bindings it calls only that
        // method, with no lock. The impl is notified last, outside the lock.
        this.EnsureInitialized();
        ref AggregatableImpl impl = ref this.CanonicalImpl;

        if (this.ParentBindings != null )
        {
            ConcurrentAccessToken token = ConcurrentAccessToken.Null;
            try
            {
                IThreadAware instance = this.Instance as IThreadAware;
                instance?.AcquireAccess(ObjectAccessLevel.Write, ref token);

                object instance2 = this.Instance;
                foreach (ILocationBinding binding in this.ParentBindings)
                {

                    // Reference comparison, so a location already holding the parent is not
                    // written again.
                    if ( binding.GetValue(ref instance2, Arguments.Empty) != impl.Parent)
                        binding.SetValue(ref instance2, Arguments.Empty, impl.Parent );
                }

                this.OnParentChangedBaseMethod?.Invoke();
            }
            finally
            {
                token.Dispose();
            }
        }
        else
        {
            this.OnParentChangedBaseMethod?.Invoke();
        }

        impl.OnParentChanged();
    }

    event EventHandler IAggregatable.ParentChanged
    {
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        add
        {
            this.EnsureInitialized();
            // Handlers are stored on the canonical impl, so subscribing through any aspect of the
            // object reaches the same event.
            this.CanonicalImpl.ParentChanged += value;
        }
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        remove
        {
            this.EnsureInitialized();
            this.CanonicalImpl.ParentChanged -= value;
        }
    }

    event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
    {
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        add
        {
            this.EnsureInitialized();
            // Same canonical event store as ParentChanged.
            this.CanonicalImpl.AncestorChanged += value;
        }
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        remove
        {
            this.EnsureInitialized();
            this.CanonicalImpl.AncestorChanged -= value;
        }
    }

    /// <summary>
    /// Callback method invoked when a child item has been attached. This method is not used when the aggregate
    /// aspect is applied on a field or a property. This method does not
    /// run under any lock.
    /// </summary>
    /// <param name="child"></param>
    /// <param name="childInfo"></param>
    [Internal(AttributeId = 978884380697865596L)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.Ignore, Visibility = Visibility.Family, LinesOfCodeAvoided = 0)]
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    public void OnChildAttached(object child, ChildInfo childInfo)
    {
        
    }

    /// <summary>
    /// Callback method invoked when a child item has been detached. This method is not used when the aggregate
    /// aspect is applied on a field or a property. This method does not
    /// run under any lock.
    /// </summary>
    /// <param name="child"></param>
    /// <param name="childInfo"></param>
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
    [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.Ignore, Visibility = Visibility.Family, LinesOfCodeAvoided = 0)]
    public void OnChildDetached(object child, ChildInfo childInfo)
    {
    }

    void IAggregatableEventRaiser.OnAncestorChanged(AncestorChangedEventArgs args)
    {
        // Raised by the impl; skipped when the target's method was not imported.
        this.OnAncestorChangedMethod?.Invoke(args);
    }

    void IAggregatableEventRaiser.OnParentChanged()
    {
        this.OnParentChangedMethod?.Invoke();
    }

    void IAggregatableEventRaiser.OnChildAttached(object child, ChildInfo childInfo)
    {
        // Suppressed until Constructed, so attaches during construction or deserialization raise
        // nothing. OnInstanceConstructed replays them instead.
        if (this.initializationStatus == InitializationStatus.Constructed && this.OnChildAttachedMethod != null)
        {
            this.OnChildAttachedMethod(child, childInfo);
        }
    }

    void IAggregatableEventRaiser.OnChildDetached(object child, ChildInfo childInfo)
    {
        // Same Constructed gate as attaching, so detaches before construction completes go
        // unreported.
        if (this.initializationStatus == InitializationStatus.Constructed && this.OnChildDetachedMethod != null)
        {
            this.OnChildDetachedMethod(child, childInfo);
        }
    }
    #endregion

    /// <summary>
    /// Switches an undecided field from error COM002 to warning COM014 during validation.
    /// </summary>
    internal bool LegacyMode
    {
        get { return this.legacyMode; }
        set { this.legacyMode = value; }
    }

    /// <summary>
    /// Advice condition. This method is used in advices applied to the current aspect to the fields
    /// specified in the <see cref="MulticastAttribute"/>.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private IEnumerable<FieldInfo> GetInstrumentedFields(Type type)
    {
        // Returns every field recorded in ChildrenFields during validation, without consulting
        // type; OnSetValue is woven onto these.
        return this.buildTimeState.ChildrenFields.Keys;
    }

    /// <summary>
    /// Intercepts writes to child fields. Before initialization the value is only stored, and
    /// AttachAllChildren attaches it later. After that, it runs OnAdding on the new value and
    /// OnRemoving on the old, stores the new value, then detaches the old and attaches the new,
    /// each only when its payload is non-null. Example: replacing A with B stores B, then detaches
    /// A, then attaches B.
    /// </summary>
    [Internal(AttributeId = 978884381479510126L)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
    [OnLocationSetValueAdvice( LinesOfCodeAvoided = 1, Description = "Registers the value as a child of the current object" )]
    [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                                      LocationInterceptionAdviceOptimizations.IgnoreGetLocationName |
                                      LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                                      LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                      LocationInterceptionAdviceOptimizations.IgnoreEventArgs)]
    [MethodPointcut( "GetInstrumentedFields" )]
    public void OnSetValue<T>(
            [Binding] ILocationBinding<T> binding,
            [LocationValue] T newValue,
            [DeclarationIdentifier] DeclarationIdentifier declarationIdentifier)
    {
        if (this.initializationStatus == InitializationStatus.Uninitialized)
        {
            // If the instance has not been initialized yet, only set the value.
            binding.SetValue(Instance, newValue);
            return;
        }

        T oldValue = binding.GetValue(this.Instance);
        // ChildInfo is found by the woven declaration identifier, matching the index used in
        // CompileTimeValidate.
        ChildInfo childInfo = this.childInfos[declarationIdentifier.MemberIndex];

        ref AggregatableImpl impl = ref this.CanonicalImpl;

        object newObject = newValue;
        object newChild = impl.OnAdding(newObject, childInfo );
        newValue = (T) newObject;
        object oldChild2 = impl.OnRemoving(oldValue, childInfo );

        // The field already holds the new value when the detach and attach notifications run.
        binding.SetValue(this.Instance, newValue);

        if (oldChild2 != null) 
            impl.OnChildDetached(oldChild2, oldValue, childInfo );

        if ( newChild != null ) 
            impl.OnChildAttached(newChild, newValue, childInfo );
    }

    /// <summary>
    /// Turns validation results into advices: one import into ChildrenBindings per child field,
    /// then into ParentBindings per parent field and per parent property. For serializable or
    /// data-contract targets it also adds IDeserializationCallback when not already implemented,
    /// plus imports and introduction of OnDeserialization.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    IEnumerable<AdviceInstance> IAdviceProvider.ProvideAdvices(object targetElement)
    {
        Type targetType = (Type) targetElement;

        FieldInfo childrenBindingField = typeof(AggregatableAttribute).GetField("ChildrenBindings");
        foreach (FieldInfo field in this.buildTimeState.ChildrenFields.Keys)
        {
            yield return new ImportLocationAdviceInstance(childrenBindingField, new LocationInfo(field));
        }

        FieldInfo parentBindingField = typeof(AggregatableAttribute).GetField("ParentBindings");
        foreach (FieldInfo field in this.buildTimeState.ParentFields)
        {
            yield return new ImportLocationAdviceInstance(parentBindingField, new LocationInfo(field));
        }

        foreach (PropertyInfo property in this.buildTimeState.ParentProperties)
        {
            yield return new ImportLocationAdviceInstance(parentBindingField, new LocationInfo(property));
        }

        if (SerializationHelpers.IsSerializable(targetType) || SerializationHelpers.IsDataContract(targetType))
        {
            if (!typeof(IDeserializationCallback).IsAssignableFrom(targetType))
                yield return new IntroduceInterfaceAdviceInstance(typeof(IDeserializationCallback),
                                                                  InterfaceOverrideAction.Ignore,
                                                                  InterfaceOverrideAction.Default);

            yield return new ImportMethodAdviceInstance(typeof(AggregatableAttribute).GetField("OnDeserializationMethod"),
                                                        "OnDeserialization", true, ImportMemberOrder.Default);

            // Introduced as OverrideOrFail; the target's own version stays reachable through
            // OnDeserializationBaseMethod, imported before introductions.
            yield return new IntroduceMethodAdviceInstance(typeof(AggregatableAttribute).GetMethod("OnDeserialization", new Type[] { typeof(object) }),
                                                           Visibility.Public, true, MemberOverrideAction.OverrideOrFail);

            yield return new ImportMethodAdviceInstance(typeof(AggregatableAttribute).GetField("OnDeserializationBaseMethod"),
                                                        "OnDeserialization", false, ImportMemberOrder.BeforeIntroductions);
        }
    }

    /// <summary>
    /// Gets the child fields of the target type and their <see cref="ChildInfo"/>.
    /// </summary>
    public IDictionary<FieldInfo, ChildInfo> ChildrenFields
    {
        // Filled only in an instance that ran CompileTimeValidate; an aspect created by Serializer
        // has no build-time state.
        get { return this.buildTimeState.ChildrenFields; }
    }

    IEnumerable<AspectInstance> IAspectProvider.ProvideAspects(object targetElement)
    {
        // Requires the flag that CompileTimeValidate sets.
        if (!this.buildTimeState.Initialized)
            throw new AssertionFailedException("CompileTimeValidate was not called.");

        // Only aspects built with the internal constructor carry a provider; all others provide
        // none.
        if (this.buildTimeState.AspectProvider != null)
            return this.buildTimeState.AspectProvider();

        return Enumerable.Empty<AspectInstance>();
    }

    /// <summary>
    /// Used by Serializer.CreateInstance. It skips the default constructor, so buildTimeState stays
    /// null and the relationships keep their default values until DeserializeFields sets them.
    /// </summary>
    protected AggregatableAttribute(PortableFormatterConstructorContext context)
    {
    }

    /// <summary>
    /// Build-time results kept between CompileTimeValidate and advice provision.
    /// </summary>
    private class BuildTimeState
    {
        public Func<IEnumerable<AspectInstance>> AspectProvider;
        public bool Initialized = true;
        public readonly Dictionary<FieldInfo, ChildInfo> ChildrenFields = new Dictionary<FieldInfo, ChildInfo>();
        public readonly List<FieldInfo> ParentFields = new List<FieldInfo>();
        public readonly List<PropertyInfo> ParentProperties = new List<PropertyInfo>();
    }

    private class ResetValueAction : ILocationBindingAction<object>
    {
        void ILocationBindingAction<object>.Execute<TValue>(ILocationBinding<TValue> binding, ref object payload)
        {
            // The payload is the target object; the bound location receives default(TValue).
            binding.SetValue(payload, default(TValue));
        }

        public static readonly ResetValueAction Instance = new ResetValueAction();
    }

    /// <summary>
    /// Writes the five build-time settings under fixed names and the aspect's type name;
    /// DeserializeFields must read the same names. Bindings, impl and status are not written.
    /// </summary>
    public class Serializer : ReferenceTypeSerializer
    {
        public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
        {
            AggregatableAttribute aspect = (AggregatableAttribute) obj;
            initializationArguments.SetValue("appliedOnType", aspect.appliedOnType, "PostSharp.Patterns.Model.AggregatableAttribute");
            initializationArguments.SetValue("childInfos", aspect.childInfos, "PostSharp.Patterns.Model.AggregatableAttribute");
            initializationArguments.SetValue("<DefaultMemberRelationship>k__BackingField", aspect.defaultMemberRelationship, "PostSharp.Patterns.Model.AggregatableAttribute");
            initializationArguments.SetValue("<DefaultItemRelationship>k__BackingField", aspect.defaultItemRelationship, "PostSharp.Patterns.Model.AggregatableAttribute");
            initializationArguments.SetValue("isParentSurrogate", aspect.isParentSurrogate, "PostSharp.Patterns.Model.AggregatableAttribute");
        }

        public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
        {
            AggregatableAttribute aspect = (AggregatableAttribute) obj;
            aspect.appliedOnType = initializationArguments.GetValue<Type>("appliedOnType", "PostSharp.Patterns.Model.AggregatableAttribute");
            aspect.childInfos = initializationArguments.GetValue<ChildInfo[]>("childInfos", "PostSharp.Patterns.Model.AggregatableAttribute");
            aspect.defaultMemberRelationship = initializationArguments.GetValue<RelationshipKind>("<DefaultMemberRelationship>k__BackingField", "PostSharp.Patterns.Model.AggregatableAttribute");
            aspect.defaultItemRelationship = initializationArguments.GetValue<RelationshipKind>("<DefaultItemRelationship>k__BackingField", "PostSharp.Patterns.Model.AggregatableAttribute");
            aspect.isParentSurrogate = initializationArguments.GetValue<bool?>("isParentSurrogate", "PostSharp.Patterns.Model.AggregatableAttribute");
        }

        public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
        {
            // Goes through the serialization constructor; field values come afterwards from
            // DeserializeFields.
            return new AggregatableAttribute((PortableFormatterConstructorContext) null);
        }
    }

    /// <summary>
    /// Declared in the order the status moves through; the code never sets it back to an earlier
    /// value.
    /// </summary>
    private enum InitializationStatus : byte
    {
        Uninitialized,
        Initialized,
        Constructed
    }
}
}
