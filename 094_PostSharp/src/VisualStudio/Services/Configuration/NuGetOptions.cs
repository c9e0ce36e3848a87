/*
 * Holds one boolean option, AlwaysUseNuget, whose getter and setter pass through two layers: a
 * synchronized-access aspect that takes a concurrent access token on entry and reports success or
 * failure on exit, and an options property aspect that receives an interception arguments object
 * for the property. The arguments carry a binding singleton whose GetValue and SetValue reach the
 * private backing field through the After-implementation methods. Callbacks from the Options base
 * class for parent changes, child visits, cloning and construction are forwarded to the
 * aggregatable and synchronized aspect instances held in two fields.
 */
namespace PostSharp.VisualStudio.Services.Configuration
{
    using System;
    [PostSharp.Patterns.Threading.SynchronizedAttribute(AttributeId = 8215407090407049175, AttributePriority = 268435456)]
    [PostSharp.Extensibility.HasInheritedAttribute(new long[] { 8215407090828441885 })]
    [PostSharp.Aspects.Internals.HasOnInstanceConstructed]
    internal partial class NuGetOptions : PostSharp.VisualStudio.Services.Configuration.Options, PostSharp.VisualStudio.Services.Configuration.INuGetOptions
    {
        // Backing store for AlwaysUseNuget, read and written through
        // getAlwaysUseNugetAfterImplementation and setAlwaysUseNugetAfterImplementation, which the
        // nested binding calls.
        private bool _alwaysUseNuget;

        // Per-instance synchronized aspect; marked NonSerialized so serializers that honor the
        // attribute skip it, and it must be set up again by aspect initialization rather than
        // restored.
        [System.NonSerializedAttribute]
        private PostSharp.Patterns.Threading.SynchronizedAttribute __ggSynchronizedAspect;

        // Per-instance aggregatable aspect that handles child visits, parent changes and clone
        // notification; excluded from serialization like the synchronized aspect.
        [System.NonSerializedAttribute]
        private PostSharp.Patterns.Model.AggregatableAttribute __ggAggregatableAspect;

        public bool AlwaysUseNuget
        {
            [PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100675608)]
            get
            {
                try
                {
                    bool result;
                    PostSharp.Patterns.Threading.ConcurrentAccessToken __ggSynchronizedTransaction3a;
                    // Entry fills the token out parameter; every path afterwards hands that token
                    // to exactly one of OnMethodSuccess or OnMethodException, so entry and exit
                    // stay paired.
                    this.__ggSynchronizedAspect.OnMethodEntry(new PostSharp.Reflection.DeclarationIdentifier(8215407087266430977), out __ggSynchronizedTransaction3a);
                    try
                    {
                        PostSharp.VisualStudio.Services.Configuration.NuGetOptions _ggThis = this;
                        PostSharp.Aspects.Internals.LocationBinding<bool> _ggWormhole = null;
                        PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> _ggargs;
                        PostSharp.Aspects.Arguments _ggArguments = PostSharp.Aspects.Arguments.Empty;
                        // The arguments target this instance with empty Arguments because the
                        // property takes no index.
                        _ggargs = new PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(_ggThis, _ggArguments);
                        _ggWormhole = null;
                        // Location, binding and name tell the property aspect which property it is
                        // handling; the binding is what lets it reach the backing field.
                        _ggargs.Location = PostSharp.ImplementationDetails.AspectBindings.NuGetOptionsAspects.AlwaysUseNugetLocation;
                        _ggargs.TypedBinding = AlwaysUseNugetBinding.singleton;
                        _ggargs.LocationName = "AlwaysUseNuget";
                        // The returned value is whatever the aspect leaves in TypedValue, not a
                        // direct read of the field.
                        PostSharp.ImplementationDetails.AspectBindings.NuGetOptionsAspects.OptionsPropertyAspect.OnGetValue(_ggargs);
                        result = _ggargs.TypedValue;
                        // Success is reported only after the value has been obtained, so the token
                        // is released after the read.
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref __ggSynchronizedTransaction3a);
                    }
                    catch (System.Exception exception)
                    {
                        // Releases the token on failure, then rethrows with the original stack
                        // trace.
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref __ggSynchronizedTransaction3a);
                        throw;
                    }

                    return result;
                }
                finally
                {
                }
            }
            [PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100675609)]
            set
            {
                try
                {
                    PostSharp.Patterns.Threading.ConcurrentAccessToken __ggSynchronizedTransaction3b;
                    // A declaration identifier distinct from the getter's tells the synchronized
                    // aspect which accessor is being entered.
                    this.__ggSynchronizedAspect.OnMethodEntry(new PostSharp.Reflection.DeclarationIdentifier(8215407087266430978), out __ggSynchronizedTransaction3b);
                    try
                    {
                        PostSharp.VisualStudio.Services.Configuration.NuGetOptions _ggThis = this;
                        PostSharp.Aspects.Internals.LocationBinding<bool> _ggWormhole = null;
                        PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> _ggargs;
                        PostSharp.Aspects.Arguments _ggArguments = PostSharp.Aspects.Arguments.Empty;
                        _ggargs = new PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(_ggThis, _ggArguments);
                        _ggWormhole = null;
                        _ggargs.TypedBinding = AlwaysUseNugetBinding.singleton;
                        _ggargs.LocationName = "AlwaysUseNuget";
                        // The incoming value is stored in TypedValue before OnSetValue so the
                        // aspect sees it and can pass it on through the binding.
                        _ggargs.TypedValue = value;
                        PostSharp.ImplementationDetails.AspectBindings.NuGetOptionsAspects.OptionsPropertyAspect.OnSetValue(_ggargs);
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref __ggSynchronizedTransaction3b);
                    }
                    catch (System.Exception exception)
                    {
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref __ggSynchronizedTransaction3b);
                        throw;
                    }
                }
                finally
                {
                }
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected override bool VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {
            // Child visiting is delegated entirely to the aggregatable aspect.
            return this.__ggAggregatableAspect.VisitChildren(visitor, options, state);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        [PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100675606)]
        protected override void OnParentChanged()
        {
            // Parent changes reach the synchronized aspect here; the aggregatable aspect is
            // notified through __ggOnParentChangedAfterImplementation.
            this.__ggSynchronizedAspect.OnParentChanged();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {
            // Core child visiting is also delegated to the aggregatable aspect.
            return this.__ggAggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected override void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Attaching a child is reported to the synchronized aspect so it can account for the
            // new child.
            this.__ggSynchronizedAspect.OnChildAttached(child, childInfo);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        [PostSharp.Constraints.Internal(AttributeId = -9126100458538654855)]
        protected override PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            // The thread-aware implementation for this object is the one exposed by its
            // synchronized aspect.
            return this.__ggSynchronizedAspect.__GetThreadAwareImpl();
        }

        [PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100675602)]
        private void __ggOnParentChangedAfterImplementation()
        {
            // Forwards a parent change to the aggregatable aspect.
            this.__ggAggregatableAspect.OnParentChanged();
        }

        [PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100675599)]
        private bool getAlwaysUseNugetAfterImplementation()
        {
            // Plain field read; the binding's GetValue calls this.
            return this._alwaysUseNuget;
        }

        [PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100675600)]
        private void setAlwaysUseNugetAfterImplementation(bool value)
        {
            // Plain field write; the binding's SetValue calls this.
            this._alwaysUseNuget = value;
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected override void InitializeAspects()
        {
            // Base aspects are initialized first, then this class's aspects with the Manual
            // reason.
            base.InitializeAspects();
            this.__ggInitializeAspects(PostSharp.Aspects.Advices.AspectInitializationReason.Manual);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
            // The base memberwise clone copies fields, including references to the source's aspect
            // instances.
            PostSharp.VisualStudio.Services.Configuration.NuGetOptions clone = (PostSharp.VisualStudio.Services.Configuration.NuGetOptions) base.MemberwiseClone();
            // Aspect initialization with the Clone reason runs before the OnCloned calls, because
            // those calls are made on the clone's aspect fields.
            clone.__ggInitializeAspects(PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            // Each clone aspect is given its counterpart on the source object.
            clone.__ggAggregatableAspect.OnCloned(this.__ggAggregatableAspect);
            clone.__ggSynchronizedAspect.OnCloned(this.__ggSynchronizedAspect);
            return clone;
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected override void OnInstanceConstructed()
        {
            // Base construction handling runs first, then the aggregatable aspect, then the
            // synchronized aspect.
            base.OnInstanceConstructed();
            this.__ggAggregatableAspect.OnInstanceConstructed();
            this.__ggSynchronizedAspect.OnInstanceConstructed();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        static NuGetOptions()
        {
            // Aspect bindings are initialized once per type, before any instance's accessor uses
            // NuGetOptionsAspects.
            PostSharp.ImplementationDetails.AspectBindings.NuGetOptionsAspects.Initialize();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        private sealed class AlwaysUseNugetBinding : PostSharp.Aspects.Internals.LocationBinding<System.Boolean>
        {
            /// <summary>
            /// Only instance of the binding, since the constructor is private; shared by every
            /// NuGetOptions object and told apart by the instance argument.
            /// </summary>
            public static AlwaysUseNugetBinding singleton;
            private static PostSharp.Reflection.LocationInfo locationInfo;

            private AlwaysUseNugetBinding()
            {
            }

            static AlwaysUseNugetBinding()
            {
                // Location info is built from the property's get_AlwaysUseNuget and
                // set_AlwaysUseNuget accessors found by reflection, before the singleton is
                // created.
                AlwaysUseNugetBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(PostSharp.VisualStudio.Services.Configuration.NuGetOptions), typeof(PostSharp.VisualStudio.Services.Configuration.NuGetOptions).GetMethod("get_AlwaysUseNuget", new System.Type[] { }), typeof(PostSharp.VisualStudio.Services.Configuration.NuGetOptions).GetMethod("set_AlwaysUseNuget", new System.Type[] { typeof(System.Boolean) }));
                AlwaysUseNugetBinding.singleton = new AlwaysUseNugetBinding();
            }

            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
            {
                get
                {
                    // Identifier of the property location, separate from the two identifiers the
                    // accessors pass on entry.
                    return new PostSharp.Reflection.DeclarationIdentifier(8215407087266430976L);
                }
            }

            public override PostSharp.Reflection.LocationInfo LocationInfo
            {
                get
                {
                    return AlwaysUseNugetBinding.locationInfo;
                }
            }

            public override bool GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs)
            {
                // The instance is cast to NuGetOptions, so the binding works only for objects of
                // this type.
                bool value = ((PostSharp.VisualStudio.Services.Configuration.NuGetOptions) instance).getAlwaysUseNugetAfterImplementation();
                return value;
            }

            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, bool value, object aspectArgs)
            {
                ((PostSharp.VisualStudio.Services.Configuration.NuGetOptions) instance).setAlwaysUseNugetAfterImplementation(value);
            }
        }
    }
}
