/*
 * Event data that carries a ProjectMap and gets its immutable and aggregatable behaviour from two
 * PostSharp aspect objects held in fields. Nearly every member passes its call to one of those
 * objects: aggregatableAspect handles parent, child and ancestor relationships, and
 * immutableAspect handles thread-awareness and the concurrency controller. The constructor and
 * MemberwiseClone both go through InitializeAspectInstances, which creates each aspect for this
 * object, hands it delegates back into this object, and initializes it. Map is assigned only after
 * that setup.
 */
namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// IAttachable and the IAggregatable and IThreadAware members below are implemented explicitly,
    /// and each one forwards to aggregatableAspect or immutableAspect.
    /// </summary>
    [PostSharp.Patterns.Threading.ImmutableAttribute]
    internal sealed class ProjectMapChangedEventArgs : System.EventArgs, PostSharp.Patterns.Model.IAttachable, PostSharp.Patterns.Threading.IImmutable
    {
        /// <summary>
        /// Excluded from serialization; it holds the per-object instance that
        /// InitializeAspectInstances creates.
        /// </summary>
        [System.NonSerializedAttribute]
        private PostSharp.Patterns.Threading.ImmutableAttribute immutableAspect;
        /// <summary>
        /// Excluded from serialization; it is replaced with a per-object instance by
        /// InitializeAspectInstances during construction and cloning.
        /// </summary>
        [System.NonSerializedAttribute]
        private PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;
        /// <summary>
        /// Get-only, so it is set once, in the constructor, after both aspects are initialized.
        /// </summary>
        public PostSharp.VisualStudio.Model.ProjectSystem.ProjectMap Map { get; }
        /// <summary>
        /// The aggregatable aspect receives this method as its OnChildDetachedMethod, so its detach
        /// notifications come back through here to itself.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected void OnChildDetached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        { this.aggregatableAspect.OnChildDetached(child, childInfo); }
        /// <summary>
        /// Attach notifications go to the immutable aspect rather than the aggregatable one. The
        /// immutable aspect's path to the aggregatable aspect is OnChildAttachedBase, which it
        /// receives as OnChildAttachedBaseMethod.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100682000)]
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        { this.immutableAspect.OnChildAttached(child, childInfo); }
        /// <summary>
        /// Given to the immutable aspect as its VisitChildrenMethod, so its child walks are
        /// answered by the aggregatable aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected bool VisitChildrenCore(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        { return this.aggregatableAspect.VisitChildrenCore(visitor, options, state); }
        /// <summary>
        /// Passed to the aggregatable aspect as __GetCanonicalAggregatableAttributeMethod, so that
        /// aspect reaches its own lookup through this object.
        /// </summary>
        [PostSharp.Constraints.InternalAttribute(AttributeId = 978884380863492592L)]
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected global::PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
        { return this.aggregatableAspect.__GetCanonicalAggregatableAttribute(); }
        /// <summary>
        /// Wired into the aggregatable aspect as OnAncestorChangedMethod.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected void OnAncestorChanged(PostSharp.Patterns.Model.AncestorChangedEventArgs args)
        { this.aggregatableAspect.OnAncestorChanged(args); }
        /// <summary>
        /// The aggregatable aspect receives this as OnParentChangedMethod, so its parent-change
        /// notice goes first to the immutable aspect. The immutable aspect reaches the aggregatable
        /// handler through OnParentChangedBase.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100682001)]
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected void OnParentChanged()
        { this.immutableAspect.OnParentChanged(); }
        /// <summary>
        /// Given to the aggregatable aspect as VisitChildrenVirtualMethod. The explicit
        /// IAggregatable.VisitChildren below calls the aggregatable aspect directly.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected bool VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        { return this.aggregatableAspect.VisitChildren(visitor, options, state); }
        /// <summary>
        /// Attaching and detaching are handled only by the aggregatable aspect; the bool result
        /// comes from that aspect unchanged.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        bool PostSharp.Patterns.Model.IAttachable.AttachToParent(PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, PostSharp.Patterns.Model.IAttacher attacher, object attacherState)
        { return ((PostSharp.Patterns.Model.IAttachable)this.aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState); }
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        bool PostSharp.Patterns.Model.IAttachable.DetachFromParent()
        { return ((PostSharp.Patterns.Model.IAttachable)this.aggregatableAspect).DetachFromParent(); }
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        void PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller)
        { ((PostSharp.Patterns.Model.IAttachable)this.aggregatableAspect).OnDeserialization(caller); }
        /// <summary>
        /// Parent, ParentRelationship and the two events expose the aggregatable aspect's state, so
        /// subscribers attach to that aspect's event lists.
        /// </summary>
        global::System.Object PostSharp.Patterns.Model.IAggregatable.Parent
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).Parent;
            }
        }
        event System.EventHandler PostSharp.Patterns.Model.IAggregatable.ParentChanged
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            add
            {
                ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).ParentChanged += value;
            }

            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            remove
            {
                ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).ParentChanged -= value;
            }
        }
        event System.EventHandler<PostSharp.Patterns.Model.AncestorChangedEventArgs> PostSharp.Patterns.Model.IAggregatable.AncestorChanged
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            add
            {
                ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).AncestorChanged += value;
            }

            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            remove
            {
                ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).AncestorChanged -= value;
            }
        }
        PostSharp.Patterns.Model.RelationshipKind PostSharp.Patterns.Model.IAggregatable.ParentRelationship
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).ParentRelationship;
            }
        }
        /// <summary>
        /// The Optional attributes let callers through the interface omit options and state.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        bool PostSharp.Patterns.Model.IAggregatable.VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, [System.Runtime.InteropServices.OptionalAttribute] global::PostSharp.Patterns.Model.ChildVisitorOptions options, [System.Runtime.InteropServices.OptionalAttribute] object state)
        { return ((PostSharp.Patterns.Model.IAggregatable)this.aggregatableAspect).VisitChildren(visitor, options, state); }
        /// <summary>
        /// Handed back to the immutable aspect as __GetThreadAwareImplMethod.
        /// </summary>
        [PostSharp.Constraints.InternalAttribute(AttributeId = -9126100456100678201L)]
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected global::PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        { return this.immutableAspect.__GetThreadAwareImpl(); }
        /// <summary>
        /// Reached only through the delegate that InitializeAspectInstances gives the immutable
        /// aspect, which links the immutable aspect to the aggregatable aspect's attach handling.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681982)]
        private void OnChildAttachedBase(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        { this.aggregatableAspect.OnChildAttached(child, childInfo); }
        /// <summary>
        /// Reached through the immutable aspect's OnParentChangedMethod, and forwards the parent
        /// change to the aggregatable aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681986)]
        private void OnParentChangedBase()
        { this.aggregatableAspect.OnParentChanged(); }
        /// <summary>
        /// Controller changes and the ConcurrencyController value come only from the immutable
        /// aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        void PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(PostSharp.Patterns.Threading.IConcurrencyController parentController)
        { ((PostSharp.Patterns.Threading.IThreadAware)this.immutableAspect).OnParentControllerChanged(parentController); }
        PostSharp.Patterns.Threading.IConcurrencyController PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                return ((PostSharp.Patterns.Threading.IThreadAware)this.immutableAspect).ConcurrencyController;
            }
        }
        /// <summary>
        /// Runs the same setup as construction, but with reason Manual.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected void InitializeAspects()
        { this.InitializeAspectInstances(global::PostSharp.Aspects.Advices.AspectInitializationReason.Manual); }
        /// <summary>
        /// Order matters here. All callbacks are assigned before RuntimeInitializeInstance, so they
        /// are in place when each aspect initializes. The aggregatable aspect is fully set up
        /// before the immutable aspect is created. OnAspectsInitialized runs only after both exist,
        /// aggregatable first.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeAspectInstances(global::PostSharp.Aspects.Advices.AspectInitializationReason reason)
        {
            // CreateInstance receives AdviceArgs for this object, and its result overwrites
            // whatever the field held before, including the shared binding instance the
            // constructor puts there.
            this.aggregatableAspect = (PostSharp.Patterns.Model.AggregatableAttribute)PostSharp.ImplementationDetails.AspectBindings.ProjectMapChangedEventArgsAspects.AggregatableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
            this.aggregatableAspect.VisitChildrenVirtualMethod = new global::System.Func<global::PostSharp.Patterns.Model.ChildVisitor, global::PostSharp.Patterns.Model.ChildVisitorOptions, global::System.Object, System.Boolean>(this.VisitChildren);
            this.aggregatableAspect.OnChildAttachedMethod = new global::System.Action<global::System.Object, global::PostSharp.Patterns.Model.ChildInfo>(this.OnChildAttached);
            this.aggregatableAspect.OnChildDetachedMethod = new global::System.Action<global::System.Object, global::PostSharp.Patterns.Model.ChildInfo>(this.OnChildDetached);
            this.aggregatableAspect.__GetCanonicalAggregatableAttributeMethod = new global::System.Func<global::PostSharp.Patterns.Model.AggregatableAttribute>(this.__GetCanonicalAggregatableAttribute);
            this.aggregatableAspect.OnParentChangedMethod = new global::System.Action(this.OnParentChanged);
            this.aggregatableAspect.OnAncestorChangedMethod = new global::System.Action<global::PostSharp.Patterns.Model.AncestorChangedEventArgs>(this.OnAncestorChanged);
            // Both RuntimeInitializeInstance overloads are called: first the parameterless one,
            // then the one taking the reason.
            this.aggregatableAspect.RuntimeInitializeInstance();
            this.aggregatableAspect.RuntimeInitializeInstance(reason);
            this.immutableAspect = (PostSharp.Patterns.Threading.ImmutableAttribute)PostSharp.ImplementationDetails.AspectBindings.ProjectMapChangedEventArgsAspects.ImmutableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
            this.immutableAspect.VisitChildrenMethod = new global::System.Func<global::PostSharp.Patterns.Model.ChildVisitor, global::PostSharp.Patterns.Model.ChildVisitorOptions, global::System.Object, System.Boolean>(this.VisitChildrenCore);
            this.immutableAspect.OnParentChangedMethod = new global::System.Action(this.OnParentChangedBase);
            this.immutableAspect.__GetThreadAwareImplMethod = new global::System.Func<global::PostSharp.Patterns.Threading.ThreadAwareAttribute>(this.__GetThreadAwareImpl);
            // An empty action, so a call through BaseFinalizeMethod does nothing.
            this.immutableAspect.BaseFinalizeMethod = new global::System.Action(() => { });
            this.immutableAspect.OnChildAttachedBaseMethod = new global::System.Action<global::System.Object, global::PostSharp.Patterns.Model.ChildInfo>(this.OnChildAttachedBase);
            ((PostSharp.Patterns.Threading.ReadOnlyThreadAwareAttribute)(this.immutableAspect)).RuntimeInitializeInstance();
            this.immutableAspect.InitializeAspectInstance(reason);
            this.aggregatableAspect.OnAspectsInitialized(reason);
            this.immutableAspect.OnAspectsInitialized(reason);
        }
        /// <summary>
        /// Replaces object.MemberwiseClone for calls made on this type. The shallow copy would
        /// otherwise keep the source's aspect fields.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected object MemberwiseClone()
        {
            global::PostSharp.VisualStudio.Services.DataSources.ProjectMapChangedEventArgs cloned = (global::PostSharp.VisualStudio.Services.DataSources.ProjectMapChangedEventArgs)base.MemberwiseClone();
            // Gives the copy its own freshly created and wired aspects, so their callbacks target
            // the copy and not the source.
            cloned.InitializeAspectInstances(global::PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            // Each new aspect is given the matching aspect of the source, after the copy's aspects
            // are fully initialized.
            cloned.aggregatableAspect.OnCloned(this.aggregatableAspect);
            cloned.immutableAspect.OnCloned(this.immutableAspect);
            return cloned;
        }
        /// <summary>
        /// Called from the constructor only when __depth is zero. The aggregatable aspect is
        /// notified before the immutable aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected void OnInstanceConstructed()
        {
            this.aggregatableAspect.OnInstanceConstructed();
            this.immutableAspect.OnInstanceConstructed();
        }
        /// <summary>
        /// Initializes the aspect bindings before any instance is built, since the constructor
        /// reads the binding fields.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        static ProjectMapChangedEventArgs()
        { PostSharp.ImplementationDetails.AspectBindings.ProjectMapChangedEventArgsAspects.Initialize(); }
        /// <summary>
        /// __depth decides whether this constructor call ends construction and triggers
        /// OnInstanceConstructed.
        /// </summary>
        protected ProjectMapChangedEventArgs(global::PostSharp.VisualStudio.Model.ProjectSystem.ProjectMap map, global::PostSharp.Aspects.ConstructorDepth __depth)
        {
            // A new object starts with null fields, so they briefly hold the shared binding
            // aspects. The next call replaces them with per-object instances.
            if (this.aggregatableAspect == null) { this.aggregatableAspect = PostSharp.ImplementationDetails.AspectBindings.ProjectMapChangedEventArgsAspects.AggregatableAspect; }
            if (this.immutableAspect == null) { this.immutableAspect = PostSharp.ImplementationDetails.AspectBindings.ProjectMapChangedEventArgsAspects.ImmutableAspect; }
            this.InitializeAspectInstances(global::PostSharp.Aspects.Advices.AspectInitializationReason.Constructor);
            this.Map = map;
            // OnInstanceConstructed runs only after Map is set, so the aspects see a fully built
            // object.
            if (__depth.IsZero)
            { this.OnInstanceConstructed(); }
        }
    }
}
