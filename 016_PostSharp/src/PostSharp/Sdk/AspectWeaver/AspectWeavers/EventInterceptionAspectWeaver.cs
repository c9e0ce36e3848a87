/*
 * Weaves event-interception aspects into an event's accessors. Initialize fetches the three advice
 * methods of IEventInterceptionAspect from a module-cached Assets object and finds the aspect
 * type's implementation of each. It analyzes each implementation for optimizations and builds one
 * EventInterceptionTransformation from the results, shared by every aspect instance. Each instance
 * then creates one transformation instance for its event and attaches it to every accessor, while
 * the event itself gets only a null transformation. Licensing adds the EventInterception
 * requirement on top of the base requirements.
 */
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal class EventInterceptionAspectWeaver : EventLevelAspectWeaver
    {
        /// <summary>
        /// Static and shared by all weavers of this type; it is handed to the base constructor as
        /// the default configuration.
        /// </summary>
        private static readonly EventInterceptionAspectConfigurationAttribute defaultConfiguration = new EventInterceptionAspectConfigurationAttribute();

        private Assets assets;
        private EventInterceptionTransformation transformation;

        public EventInterceptionAspectWeaver()
            :
                base( defaultConfiguration )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Assets depend only on the module, so they are requested from the module cache
            // through a factory instead of being built inline.
            this.assets =
                this.AspectWeaverTask.Project.Module.Cache.GetItem( () => new Assets( this.AspectWeaverTask.Project.Module ) );


            // FindOverride against AspectType yields the aspect's own implementation of each
            // interface advice, and that implementation's Method is what gets analyzed below.
            GenericMethodReference onAddHandlerMethod = this.assets.OnAddHandlerMethod.FindOverride( this.AspectType );
            GenericMethodReference onRemoveHandlerMethod = this.assets.OnRemoveHandlerMethod.FindOverride( this.AspectType );
            GenericMethodReference onFireHandlerMethod = this.assets.OnFireHandlerMethod.FindOverride( this.AspectType );

            // Each implementation is analyzed on its own, so the three sets of optimization flags
            // can differ and must stay paired with their method.
            EventInterceptionAdviceOptimizations onAddHandlerMethodOptimizations =
                EventInterceptionAdviceAnalyzer.GetOptimizations( onAddHandlerMethod.Method );
            EventInterceptionAdviceOptimizations onRemoveHandlerMethodOptimizations =
                EventInterceptionAdviceAnalyzer.GetOptimizations( onRemoveHandlerMethod.Method );
            EventInterceptionAdviceOptimizations onFireHandlerMethodOptimizations =
                EventInterceptionAdviceAnalyzer.GetOptimizations( onFireHandlerMethod.Method );

            // The argument order matters: the display name comes first, then each method reference
            // followed by its own flags, in the order add, remove, fire.
            this.transformation = new EventInterceptionTransformation( this, this.GetAspectDisplayName(),
                                                                     onAddHandlerMethod, onAddHandlerMethodOptimizations,
                                                                     onRemoveHandlerMethod,
                                                                     onRemoveHandlerMethodOptimizations,
                                                                     onFireHandlerMethod, onFireHandlerMethodOptimizations );
            this.ApplyWaivedEffects( this.transformation );
        }

        public override void GetLicenseRequirements( IList<LicenseRequirement> requirements )
        {
            base.GetLicenseRequirements( requirements );
            // Appended after the base requirements, so the list holds both.
            requirements.Add( LicenseRequirement.EventInterception );
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new AspectInstance( this, aspectInstanceInfo );
        }

        #region AspectInstance

        private class AspectInstance : EventLevelAspectWeaverInstance
        {
            private readonly EventInterceptionAspectWeaver parent;

            public AspectInstance( EventInterceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // The cast assumes the target is an event; any other declaration throws
                // InvalidCastException here.
                EventDeclaration eventDeclaration = (EventDeclaration) this.TargetElement;

                // Add a null transformation for the whole event.
                adder.AddNullTransformation( eventDeclaration );

                // One instance is created per event and shared by all its accessors, so every
                // method in Members is woven against the same instance.
                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance( this, eventDeclaration );

                // Add a transformation to each accessor.
                foreach ( MethodSemanticDeclaration semantic in eventDeclaration.Members )
                {
                    // The transformation goes on each semantic's Method, not on the semantic entry
                    // itself.
                    adder.Add( semantic.Method, instance );
                }
            }
        }

        #endregion

        #region Assets

        private class Assets
        {
            /// <summary>
            /// These are the interface-level definitions, found by name; Initialize uses them as
            /// the starting points for FindOverride.
            /// </summary>
            public readonly MethodDefDeclaration OnAddHandlerMethod;
            public readonly MethodDefDeclaration OnRemoveHandlerMethod;
            public readonly MethodDefDeclaration OnFireHandlerMethod;

            public Assets( ModuleDeclaration module )
            {
                this.OnAddHandlerMethod =
                    module.FindMethod( module.FindType( typeof (IEventInterceptionAspect) ),
                                       "OnAddHandler" ).GetMethodDefinition();
                this.OnRemoveHandlerMethod =
                    module.FindMethod( module.FindType( typeof (IEventInterceptionAspect) ),
                                       "OnRemoveHandler" ).GetMethodDefinition();
                // The fire-handler advice is looked up under the name "OnInvokeHandler".
                this.OnFireHandlerMethod =
                    module.FindMethod( module.FindType( typeof (IEventInterceptionAspect) ),
                                       "OnInvokeHandler" ).GetMethodDefinition();
            }
        }

        #endregion
    }
}
