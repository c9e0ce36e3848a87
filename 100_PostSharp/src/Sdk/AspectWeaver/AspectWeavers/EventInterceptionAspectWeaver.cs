/*
 * Weaves event interception aspects. Initialize finds the aspect type's overrides of OnAddHandler,
 * OnRemoveHandler and OnInvokeHandler and asks the advice analyzer for optimizations on each. It
 * adds avoided-lines-of-code counts for the advices not reduced to an empty implementation, then
 * builds one shared EventInterceptionTransformation. Validation defers to EventValidation after
 * the base event check. Each aspect instance marks its event with a null transformation, enables
 * the event broker for it, and attaches one transformation instance to every accessor except Fire
 * and to the broker's invoke method.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class EventInterceptionAspectWeaver : EventLevelAspectWeaver
    {
        private static readonly EventInterceptionAspectConfigurationAttribute defaultConfiguration = new EventInterceptionAspectConfigurationAttribute();

        /// <summary>
        /// Interface method definitions taken from the module cache, so the lookups in Assets are
        /// shared through the module.
        /// </summary>
        private Assets assets;
        private EventInterceptionTransformation transformation;


        public EventInterceptionAspectWeaver()
            : base(defaultConfiguration)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Set after base.Initialize, so any value the base assigned is replaced by false.
            this.RequiresRuntimeReflectionObject = false;

            ModuleDeclaration module = this.AspectWeaverTask.Project.Module;
            this.assets = module.Cache.GetItem(() => new Assets(module));

            // Resolves the aspect type's implementation of each interface method; these overrides
            // are what the analyzer inspects.
            GenericMethodReference onAddEventMethod = this.assets.OnAddHandlerMethod.FindOverride(this.AspectType);
            GenericMethodReference onRemoveEventMethod = this.assets.OnRemoveHandlerMethod.FindOverride(this.AspectType);
            GenericMethodReference onFireEventMethod = this.assets.OnFireHandlerMethod.FindOverride(this.AspectType);
            EventInterceptionAdviceOptimizations onAddEventOptimizations = EventInterceptionAdviceAnalyzer.GetOptimizations(this, onAddEventMethod.Method);
            EventInterceptionAdviceOptimizations onRemoveEventOptimizations = EventInterceptionAdviceAnalyzer.GetOptimizations(this, onRemoveEventMethod.Method);
            EventInterceptionAdviceOptimizations onFireEventOptimizations = EventInterceptionAdviceAnalyzer.GetOptimizations(this, onFireEventMethod.Method);

            // Advice reduced to an empty implementation adds nothing; for example, if only
            // OnAddHandler is non-empty, only its line count is added to
            // LinesOfCodeAvoidedImplicitBase.
            if ((onAddEventOptimizations & EventInterceptionAdviceOptimizations.UseEmptyImplementation) == 0)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(onAddEventMethod.Method);
            }
            if ((onRemoveEventOptimizations & EventInterceptionAdviceOptimizations.UseEmptyImplementation) == 0)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(onRemoveEventMethod.Method);
            }
            if ((onFireEventOptimizations & EventInterceptionAdviceOptimizations.UseEmptyImplementation) == 0)
            {
                this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice(onFireEventMethod.Method);
            }

            // The transformation receives each advice paired with its own optimization flags.
            this.transformation = new EventInterceptionTransformation(this, onAddEventMethod, onAddEventOptimizations, onRemoveEventMethod, onRemoveEventOptimizations, onFireEventMethod, onFireEventOptimizations);
            this.ApplyWaivedEffects(this.transformation);

            if (!this.ImplementationMetricsDisabled)
            {
                PostSharp.Sdk.User.Metrics.CompilerUsage.UsedFeatures.Set.AddIfAbsent("EventInterceptionAspect");
            }

        }

        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            if (!base.ValidateAspectInstance(aspectInstanceInfo)) return false;

            // The base check has already rejected targets that are not events, so the as-cast here
            // yields an event.
            return EventValidation.ValidateEventInterceptionAspect(aspectInstanceInfo.TargetElement as EventDeclaration, this.AspectType.ToString());
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new AspectInstance(this, aspectInstanceInfo);
        }


        private class AspectInstance : EventLevelAspectWeaverInstance
        {
            private readonly EventInterceptionAspectWeaver parent;

            public AspectInstance(EventInterceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                EventDeclaration eventDeclaration = (EventDeclaration)this.TargetElement;


                // Mark the event as intercepted.
                adder.AddNullTransformation(eventDeclaration);

                // One transformation instance serves every method it is added to below.
                AspectWeaverTransformationInstance transformationInstance = this.parent.transformation.CreateInstance(this, eventDeclaration);

                // The broker is enabled before its invoke method is requested at the end of this
                // method.
                EventBrokerTransformationInstance.EnableEventBroker(parent.AspectInfrastructureTask, eventDeclaration);


                // Add the transformation on other method semantics than Fire.
                foreach (MethodSemanticDeclaration description in eventDeclaration.Members)
                {
                    // Fire accessors get no transformation; invocation is handled through the
                    // broker's invoke method added below.
                    if (description.Semantic == MethodSemantics.Fire)
                        continue;
                    adder.Add(description.Method, transformationInstance);
                }

                // Add a transformation on the EventBroker method.
                adder.Add(EventBrokerTransformationInstance.GetInvokeMethod(eventDeclaration), transformationInstance);
            }
        }

        private class Assets
        {
            public readonly MethodDefDeclaration OnAddHandlerMethod;
            public readonly MethodDefDeclaration OnRemoveHandlerMethod;
            public readonly MethodDefDeclaration OnFireHandlerMethod;

            public Assets(ModuleDeclaration module)
            {
                INamedType @interface = (INamedType)module.Cache.GetType(typeof(IEventInterceptionAspect));
                this.OnAddHandlerMethod = module.FindMethod(@interface, "OnAddHandler").GetMethodDefinition();
                this.OnRemoveHandlerMethod = module.FindMethod(@interface, "OnRemoveHandler").GetMethodDefinition();
                // The field named OnFireHandlerMethod holds the interface's OnInvokeHandler
                // method.
                this.OnFireHandlerMethod = module.FindMethod(@interface, "OnInvokeHandler").GetMethodDefinition();
            }
        }
    }
}
