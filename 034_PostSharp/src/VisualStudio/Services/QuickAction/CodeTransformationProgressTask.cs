/*
 * A progress task that applies one code enhancer: it gets the language service asynchronously and
 * asks it to apply that enhancer's code rewrites. Its aggregation and immutability behavior comes
 * from two aspect instances kept in fields. The class's IAttachable, IAggregatable and
 * IThreadAware members, and its protected hooks, pass each call on to one of these aspects.
 * InitializeAspects creates the two aspects and gives each one delegates back to this instance's
 * methods. The languageService property is read through an import aspect, which reaches the
 * backing field through the nested LanguageServiceBinding.
 */
using PostSharp.Aspects.Internals;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Reflection;
using System.Reflection;
using PostSharp.Aspects.Advices;
using PostSharp.ImplementationDetails.AspectBindings;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    internal sealed class CodeTransformationProgressTask : IProgressTask, IAttachable, IImmutable
    {
        /// <summary>
        /// The backing store for languageService. It is read and written only through
        /// GetLanguageService and SetLanguageService.
        /// </summary>
        private AsyncRef<ILanguageService> languageServiceField;

        /// <summary>
        /// The aspect fields are not serialized. InitializeAspects recreates them for construction
        /// and for cloning.
        /// </summary>
        [NonSerialized]
        private ImmutableAttribute immutableAspect;

        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;

        /// <summary>
        /// Marked as a reference, so the aggregation model does not treat the enhancer as a child
        /// of this task.
        /// </summary>
        [Reference]
        public ICodeEnhancer Enhancer { get; }

        private AsyncRef<ILanguageService> languageService
        {
            [DebuggerTargetMethod(100676308)]
            get
            {
                // The getter does not read the field itself. The import aspect receives this
                // instance and the binding singleton, and the value it puts out is returned.
                CodeTransformationProgressTaskAspects.LanguageServiceImportAspect.OnGetAsyncValue<ILanguageService>(
                    this, LanguageServiceBinding.singleton, out AsyncRef<ILanguageService> value);
                return value;
            }
            [DebuggerTargetMethod(100676309)]
            set
            {
                // The setter writes straight to the backing field, without going through the
                // aspect.
                SetLanguageService(value);
            }
        }

        public string Caption => Enhancer.Title;

        public bool IsLongRunning => false;

        public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // The inner await gets the service from the async reference. The outer await applies
            // the rewrites for a one-element enhancer array. Both awaits get the same cancellation
            // token.
            await (await languageService.GetValueAsync(cancellationToken))
                .ApplyCodeRewritesAsync(new ICodeEnhancer[] { Enhancer }, cancellationToken);
        }

        [DebuggerAspectGeneratedCode]
        protected bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            return aggregatableAspect.VisitChildren(visitor, options, state);
        }

        [DebuggerAspectGeneratedCode]
        protected bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            return aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        [DebuggerTargetMethod(100676304)]
        [DebuggerAspectGeneratedCode]
        protected void OnParentChanged()
        {
            // The immutable aspect was given AggregatableOnChildAttached and
            // AggregatableOnParentChanged as its base methods. Parent and child notifications
            // therefore pass through the immutable aspect first, then reach the aggregatable
            // aspect.
            immutableAspect.OnParentChanged();
        }

        [DebuggerTargetMethod(100676302)]
        [DebuggerAspectGeneratedCode]
        protected void OnChildAttached(object child, ChildInfo childInfo)
        {
            immutableAspect.OnChildAttached(child, childInfo);
        }

        [DebuggerAspectGeneratedCode]
        protected void OnChildDetached(object child, ChildInfo childInfo)
        {
            // Detach notifications go straight to the aggregatable aspect, unlike attach
            // notifications.
            aggregatableAspect.OnChildDetached(child, childInfo);
        }

        [PostSharp.Constraints.Internal(AttributeId = 978884381224616992L)]
        [DebuggerAspectGeneratedCode]
        protected AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
            return aggregatableAspect.__GetCanonicalAggregatableAttribute();
        }

        [DebuggerAspectGeneratedCode]
        protected void OnAncestorChanged(AncestorChangedEventArgs args)
        {
            aggregatableAspect.OnAncestorChanged(args);
        }

        [DebuggerAspectGeneratedCode]
        bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
        {
            // The explicit interface members below pass the call on unchanged, by casting the
            // aspect to the same interface.
            return ((IAttachable) aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [DebuggerAspectGeneratedCode]
        bool IAttachable.DetachFromParent()
        {
            return ((IAttachable) aggregatableAspect).DetachFromParent();
        }

        [DebuggerAspectGeneratedCode]
        void IAttachable.OnDeserialization(object caller)
        {
            ((IAttachable) aggregatableAspect).OnDeserialization(caller);
        }

        object IAggregatable.Parent
        {
            [DebuggerAspectGeneratedCode]
            get { return ((IAggregatable) aggregatableAspect).Parent; }
        }

        event EventHandler IAggregatable.ParentChanged
        {
            [DebuggerAspectGeneratedCode]
            add { ((IAggregatable) aggregatableAspect).ParentChanged += value; }
            [DebuggerAspectGeneratedCode]
            remove { ((IAggregatable) aggregatableAspect).ParentChanged -= value; }
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            [DebuggerAspectGeneratedCode]
            add { ((IAggregatable) aggregatableAspect).AncestorChanged += value; }
            [DebuggerAspectGeneratedCode]
            remove { ((IAggregatable) aggregatableAspect).AncestorChanged -= value; }
        }

        RelationshipKind IAggregatable.ParentRelationship
        {
            [DebuggerAspectGeneratedCode]
            get { return ((IAggregatable) aggregatableAspect).ParentRelationship; }
        }

        [DebuggerAspectGeneratedCode]
        bool IAggregatable.VisitChildren(ChildVisitor visitor, [Optional] ChildVisitorOptions options, [Optional] object state)
        {
            // This interface overload passes the optional options and state through as given. The
            // protected VisitChildren takes the same arguments.
            return ((IAggregatable) aggregatableAspect).VisitChildren(visitor, options, state);
        }

        [DebuggerSourceMethod(100676288)]
        private void AggregatableOnChildAttached(object child, ChildInfo childInfo)
        {
            // This is the immutable aspect's base hook for attach notifications. It passes them on
            // to the aggregatable aspect.
            aggregatableAspect.OnChildAttached(child, childInfo);
        }

        [PostSharp.Constraints.Internal(AttributeId = -9126100458023337071L)]
        [DebuggerAspectGeneratedCode]
        protected ThreadAwareAttribute __GetThreadAwareImpl()
        {
            // Thread-awareness, including the concurrency controller below, is handled by the
            // immutable aspect.
            return immutableAspect.__GetThreadAwareImpl();
        }

        [DebuggerSourceMethod(100676287)]
        private void AggregatableOnParentChanged()
        {
            aggregatableAspect.OnParentChanged();
        }

        [DebuggerAspectGeneratedCode]
        void IThreadAware.OnParentControllerChanged(IConcurrencyController parentController)
        {
            ((IThreadAware) immutableAspect).OnParentControllerChanged(parentController);
        }

        IConcurrencyController IThreadAware.ConcurrencyController
        {
            [DebuggerAspectGeneratedCode]
            get { return ((IThreadAware) immutableAspect).ConcurrencyController; }
        }

        [DebuggerSourceMethod(100676279)]
        private AsyncRef<ILanguageService> GetLanguageService()
        {
            // The binding uses these two accessors to reach the field from the aspect.
            return languageServiceField;
        }

        [DebuggerSourceMethod(100676280)]
        private void SetLanguageService(AsyncRef<ILanguageService> value)
        {
            languageServiceField = value;
        }

        [DebuggerAspectGeneratedCode]
        protected void InitializeAspects()
        {
            // The parameterless overload marks the initialization as manual.
            InitializeAspects(AspectInitializationReason.Manual);
        }

        [DebuggerAspectGeneratedCode]
        private void InitializeAspects(AspectInitializationReason reason)
        {
            // The aggregatable aspect is created and wired first, with each callback delegate
            // assigned before its runtime initialization.
            aggregatableAspect = (AggregatableAttribute) CodeTransformationProgressTaskAspects.AggregatableAspect
                .CreateInstance(new global::PostSharp.Aspects.AdviceArgs(this));
            aggregatableAspect.__GetCanonicalAggregatableAttributeMethod = __GetCanonicalAggregatableAttribute;
            aggregatableAspect.OnChildDetachedMethod = OnChildDetached;
            aggregatableAspect.VisitChildrenVirtualMethod = VisitChildren;
            aggregatableAspect.OnParentChangedMethod = OnParentChanged;
            aggregatableAspect.OnAncestorChangedMethod = OnAncestorChanged;
            aggregatableAspect.OnChildAttachedMethod = OnChildAttached;
            aggregatableAspect.RuntimeInitializeInstance();
            aggregatableAspect.InitializeAspectInstance(reason);

            immutableAspect = (ImmutableAttribute) CodeTransformationProgressTaskAspects.ImmutableAspect
                .CreateInstance(new global::PostSharp.Aspects.AdviceArgs(this));
            // The immutable aspect's base methods point at the wrappers over the aggregatable
            // aspect, which must already exist by this point.
            immutableAspect.OnChildAttachedBaseMethod = AggregatableOnChildAttached;
            // object.Finalize has no work to do.
            immutableAspect.BaseFinalizeMethod = () => { };
            immutableAspect.__GetThreadAwareImplMethod = __GetThreadAwareImpl;
            immutableAspect.VisitChildrenMethod = VisitChildrenCore;
            immutableAspect.OnParentChangedMethod = AggregatableOnParentChanged;
            ((ReadOnlyThreadAwareAttribute) immutableAspect).RuntimeInitializeInstance();
            immutableAspect.InitializeAspectInstance(reason);

            // OnAspectsInitialized is called only after both aspects exist, so each aspect can
            // rely on the other.
            aggregatableAspect.OnAspectsInitialized(reason);
            immutableAspect.OnAspectsInitialized(reason);
        }

        [DebuggerAspectGeneratedCode]
        protected new object MemberwiseClone()
        {
            // The shallow copy would share the original's aspect instances. The clone therefore
            // builds its own aspects, then gives each one the matching aspect from the original.
            var clone = (CodeTransformationProgressTask) base.MemberwiseClone();
            clone.InitializeAspects(AspectInitializationReason.Clone);
            clone.aggregatableAspect.OnCloned(aggregatableAspect);
            clone.immutableAspect.OnCloned(immutableAspect);
            return clone;
        }

        [DebuggerAspectGeneratedCode]
        protected void OnInstanceConstructed()
        {
            // The aggregatable aspect is notified before the immutable one, in the same order in
            // which they are initialized.
            aggregatableAspect.OnInstanceConstructed();
            immutableAspect.OnInstanceConstructed();
        }

        protected CodeTransformationProgressTask(ICodeEnhancer enhancer,
                                                 global::PostSharp.Aspects.ConstructorDepth __depth)
        {
            if (aggregatableAspect == null)
            {
                aggregatableAspect = CodeTransformationProgressTaskAspects.AggregatableAspect;
            }

            if (immutableAspect == null)
            {
                immutableAspect = CodeTransformationProgressTaskAspects.ImmutableAspect;
            }

            // The aspects are set up before Enhancer is assigned, so they exist before any state
            // is set.
            InitializeAspects(AspectInitializationReason.Constructor);
            this.Enhancer = enhancer;
            // The construction notification runs only when the depth argument is zero, so it runs
            // once per instance.
            if (__depth.IsZero)
            {
                OnInstanceConstructed();
            }
        }
        
        [DebuggerAspectGeneratedCode]
        static CodeTransformationProgressTask()
        {
            // The shared aspect holder is initialized before any instance exists, because the
            // constructor and InitializeAspects read from it.
            CodeTransformationProgressTaskAspects.Initialize();
        }
        
        [DebuggerAspectGeneratedCode]
        private sealed class LanguageServiceBinding : LocationBinding<AsyncRef<ILanguageService>>
        {
            public static readonly LanguageServiceBinding singleton;
            private LanguageServiceBinding() {}
            
            static LanguageServiceBinding() 
            {
                // The accessors are looked up by their compiler-generated names among the
                // non-public instance methods, with matching parameter lists. locationInfo is set
                // before the singleton is created.
                locationInfo = ReflectionHelper.GetLocation(typeof(CodeTransformationProgressTask),
                                                            typeof(CodeTransformationProgressTask).GetMethod(
                                                                "get_languageService",
                                                                BindingFlags.Instance
                                                            | BindingFlags.NonPublic, null, new Type[] { },
                                                                null),
                                                            typeof(CodeTransformationProgressTask).GetMethod(
                                                                "set_languageService",
                                                                BindingFlags.Instance
                                                            | BindingFlags.NonPublic, null,
                                                                new[]
                                                                {
                                                                    typeof(AsyncRef<ILanguageService>)
                                                                }, null));
                singleton = new LanguageServiceBinding();
            }
            
            public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(3092310993544675329L);
            private static LocationInfo locationInfo;
            public override LocationInfo LocationInfo => locationInfo;

            public override AsyncRef<ILanguageService> GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs)
            {
                // The instance is cast to this class and its backing field is returned. The index
                // and aspect arguments are not used. SetValue works the same way.
                var value =
                    ((CodeTransformationProgressTask) instance).
                    GetLanguageService();

                return value;
            }

            public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index,
                                          AsyncRef<ILanguageService> value,
                                          object aspectArgs)
            {
                ((CodeTransformationProgressTask) instance).
                    SetLanguageService(value);
            }
        }
    }
}
