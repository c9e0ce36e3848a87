/*
 * Validates and weaves advice methods that intercept the adding, removing and invoking of event
 * handlers. The weaver checks each advice method's signature. A nested group then sorts the
 * advices by attribute type into add, remove and invoke handlers and builds one
 * EventInterceptionTransformation from them. For each matched event, it enables the event broker,
 * registers a null transformation for the event, and attaches the transformation instance to every
 * non-fire accessor and to the broker's invoke method. The group's Initialize must run before
 * ProvideTransformations, since the transformation it applies is created there.
 */
using System;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Aspects.Advices;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// Weaver for event-interception advices; the per-event work is delegated to the nested group.
    /// </summary>
    class EventInterceptionAdviceWeaver : GroupingAdviceWeaver
    {
        #region Fields


        /// <summary>
        /// Resolved in Initialize; ValidateAdvice compares the advice method's single parameter
        /// type against it with Equals.
        /// </summary>
        private ITypeSignature eventInterceptionArgsType;
        /// <summary>
        /// Resolved in Initialize; advice methods whose return type does not equal it are rejected.
        /// </summary>
        private ITypeSignature voidType;
        #endregion

        #region Implementation of IGroupingAdviceWeaver

        protected override void Initialize()
        {
            base.Initialize();

            this.RequiresRuntimeReflectionObject = false;

            var module = this.AspectWeaver.Module;

            this.eventInterceptionArgsType = module.Cache.GetItem(() => module.FindType(typeof(EventInterceptionArgs)));

            this.voidType = module.Cache.GetItem(() => module.FindType(typeof(void)));

            // Feature usage is recorded only when implementation metrics are enabled, and
            // AddIfAbsent keeps it to one entry.
            if ( !this.AspectWeaver.ImplementationMetricsDisabled )
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent( "EventInterceptionAdvice" );
            }
        }

        /// <summary>
        /// Checks run in a fixed order: method definition (LA0084), void return (LA0144), exactly
        /// one EventInterceptionArgs parameter (LA0085), public visibility (LA0087). The first
        /// failure writes its error and returns false, so at most one of these errors is reported
        /// per advice, and base validation runs only when all pass.
        /// </summary>
        public override bool ValidateAdvice(AdviceInfo adviceInfo)
        {
            var annotation = adviceInfo.Annotation;

            var adviceMethod = annotation.TargetElement as MethodDefDeclaration;
            // This check must come first, because the later checks read the return type,
            // parameters and visibility of the method definition.
            if (adviceMethod == null)
            {
                MessageLocationExtensions.Write(
                    AspectWeaverMessageSource.Instance, 
                    annotation,
                    SeverityType.Error, 
                    "LA0084",
                    new object[] { annotation.Value.Constructor.DeclaringType,
                    annotation.TargetElement });
                return false;
            }

            if (!adviceMethod.ReturnType.Equals(this.voidType))
            {
                MessageLocationExtensions.Write( 
                    AspectWeaverMessageSource.Instance, 
                    annotation,
                    SeverityType.Error, 
                    "LA0144",
                    new object[] { annotation.Value.Constructor.DeclaringType,
                    annotation.TargetElement });
                return false;

            }

            // The method has to accept EventInterceptionArgs.
            if (adviceMethod.Parameters.Count != 1 || !adviceMethod.Parameters[0].ParameterType.Equals(this.eventInterceptionArgsType))
            {
                // For example, a method taking (EventInterceptionArgs, object), or a single
                // parameter of type object, is rejected here.
                MessageLocationExtensions.Write(
                    AspectWeaverMessageSource.Instance,
                    annotation,
                    SeverityType.Error,
                    "LA0085",
                    new object[] { annotation.Value.Constructor.DeclaringType,
                    annotation.TargetElement });
                return false;
            }

            // The method has to be public.
            if (adviceMethod.Visibility != Visibility.Public)
            {
                MessageLocationExtensions.Write(
                    AspectWeaverMessageSource.Instance,
                    annotation,
                    SeverityType.Error,
                    "LA0087",
                    new object[] { annotation.Value.Constructor.DeclaringType,
                    annotation.TargetElement });
                return false;
            }

            return base.ValidateAdvice(adviceInfo);
        }

        /// <summary>
        /// Supplies the group that collects this weaver's advices and turns them into one
        /// transformation.
        /// </summary>
        protected override AdviceGroup CreateAdviceGroup()
        {
            return new EventInterceptionAdviceGroup(this);
        }

        /// <summary>
        /// Group of advice of the class <see cref="EventInterceptionAdviceWeaver"/>.
        /// </summary>
        class EventInterceptionAdviceGroup : PointcutAwareAdviceGroup
        {
            /// <summary>
            /// Restricts targets to events, accepting any visibility, scope, virtuality and
            /// generation but requiring them to be non-abstract, managed and non-literal.
            /// </summary>
            public EventInterceptionAdviceGroup(AdviceWeaver parent)
                : base(parent, MulticastTargets.Event, MulticastAttributes.AnyVisibility | MulticastAttributes.AnyScope | MulticastAttributes.NonAbstract | MulticastAttributes.AnyVirtuality | MulticastAttributes.Managed | MulticastAttributes.NonLiteral | MulticastAttributes.AnyGeneration)
            {
            }

            /// <summary>
            /// Each handler stays null unless an advice of its kind is found in Initialize; null
            /// handlers are passed to the transformation as they are.
            /// </summary>
            private GenericMethodReference addMethod;
            private GenericMethodReference removeMethod;
            private GenericMethodReference fireMethod;
            /// <summary>
            /// These defaults remain for a kind with no advice; otherwise SetHandler overwrites
            /// them through its out parameter.
            /// </summary>
            private EventInterceptionAdviceOptimizations addOpt = EventInterceptionAdviceOptimizations.CallProceedOnly | EventInterceptionAdviceOptimizations.EventArgsNotUsed | EventInterceptionAdviceOptimizations.CallTargetDirectly;
            private EventInterceptionAdviceOptimizations removeOpt = EventInterceptionAdviceOptimizations.CallProceedOnly | EventInterceptionAdviceOptimizations.EventArgsNotUsed | EventInterceptionAdviceOptimizations.CallTargetDirectly;
            private EventInterceptionAdviceOptimizations fireOpt = EventInterceptionAdviceOptimizations.CallProceedOnly | EventInterceptionAdviceOptimizations.EventArgsNotUsed | EventInterceptionAdviceOptimizations.CallTargetDirectly;
            private EventInterceptionTransformation transformation;
            /// <summary>
            /// Copied from the matching advice and passed to every transformation instance created
            /// in ProvideTransformations.
            /// </summary>
            private SymJoinPointAttributes adderSymAttributes;
            private SymJoinPointAttributes removerSymAttributes;
            private SymJoinPointAttributes invokerSymAttributes;
            /// <summary>
            /// Sorts the group's advices into add, remove and invoke slots, then builds and
            /// prepares the single transformation shared by all matched events.
            /// </summary>
            protected override void Initialize()
            {
                base.Initialize();

                Project project = this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.Project;

                foreach (AdviceInfo annotation in this.Advices)
                {
                    // Switches on the full name of the advice attribute's type; advices of any
                    // other attribute type are ignored.
                    switch (annotation.Annotation.Value.Constructor.DeclaringType.Name)
                    {
                        case "PostSharp.Aspects.Advices.OnEventAddHandlerAdvice":
                            // If a second add advice appears, SetHandler reports it and sets the
                            // optimizations to None, but the next line still takes the later
                            // advice's symbol attributes.
                            this.SetHandler(ref this.addMethod, out this.addOpt, annotation);
                            this.adderSymAttributes = annotation.SymAttributes;
                            break;
                        case "PostSharp.Aspects.Advices.OnEventRemoveHandlerAdvice":
                            this.SetHandler(ref this.removeMethod, out this.removeOpt, annotation);
                            this.removerSymAttributes = annotation.SymAttributes;
                            break;
                        case "PostSharp.Aspects.Advices.OnEventInvokeHandlerAdvice":
                            this.SetHandler(ref this.fireMethod, out this.fireOpt, annotation);
                            this.invokerSymAttributes = annotation.SymAttributes;
                            break;
                    }
                }

                // Built once per group, after all advices are sorted, so that each slot holds its
                // final handler and optimizations.
                transformation = new EventInterceptionTransformation(
                                base.AdviceWeaver.AspectWeaver,
                                addMethod, addOpt,
                                removeMethod, removeOpt,
                                fireMethod, fireOpt);

                this.PrepareTransformation(transformation);
            }

            protected override bool ValidateTarget(
                AspectWeaverInstance aspectWeaverInstance,
                MetadataDeclaration target,
                MulticastTargets acceptableTargets,
                MulticastAttributes acceptableTargetAttributes)
            {
                // Base validation runs first, so the event-specific check only sees targets that
                // passed the kind and attribute filters.
                if (!base.ValidateTarget(aspectWeaverInstance, target, acceptableTargets, acceptableTargetAttributes))
                    return false;

                // The master advice's element name is passed so the event validation can refer to
                // it.
                return EventValidation.ValidateEventInterceptionAspect((EventDeclaration)target, this.MasterAdvice.TargetElement.ToString());
            }

            protected override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, PointcutMatch pointcutMatch, AspectWeaverTransformationAdder adder)
            {
                // One instance is created per matched event and is reused for every method
                // registered below.
                AspectWeaverTransformationInstance transformationInstance = this.transformation.CreateInstance(aspectWeaverInstance, (EventDeclaration)pointcutMatch.TargetDeclaration,
                    this.adderSymAttributes, this.removerSymAttributes, this.invokerSymAttributes
                    );
                EventDeclaration eventDeclaration = (EventDeclaration)pointcutMatch.TargetDeclaration;

                // The broker is enabled for this event, and the broker's invoke method for this
                // event is registered at the end of this method.
                EventBrokerTransformationInstance.EnableEventBroker(this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask, eventDeclaration);

                // Adds the empty transformation (the original event).
                adder.AddNullTransformation(eventDeclaration);

                // Add a transformation for each method semantic (ex: add/remove)
                foreach ( MethodSemanticDeclaration methodSemanticDeclaration in eventDeclaration.Members )
                {
                    // The fire accessor is skipped; the broker's invoke method is registered in
                    // its place below.
                    if (methodSemanticDeclaration.Semantic != MethodSemantics.Fire)
                        adder.Add(methodSemanticDeclaration.Method, transformationInstance);
                }

                // Our invocation helper is like a 'fire' method
                adder.Add(EventBrokerTransformationInstance.GetInvokeMethod(eventDeclaration), transformationInstance);
            }

            /// <summary>
            /// Stores the advice as the handler of its kind, or reports a duplicate when that kind
            /// already has one.
            /// </summary>
            private void SetHandler(
                ref GenericMethodReference handler,
                out EventInterceptionAdviceOptimizations optimizations,
                AdviceInfo annotation)
            {
                // A handler that is already set means an earlier advice of the same kind exists.
                // LA0059 names the aspect type, the first handler and the duplicate advice. The
                // first handler is kept and the optimizations become None.
                if (handler != null)
                {
                    MessageLocationExtensions.Write(
                              AspectWeaverMessageSource.Instance,
                              annotation.Annotation,
                              SeverityType.Error,
                              "LA0059",
                              new object[]
                                  {
                                      this.AdviceWeaver.AspectWeaver.AspectType, handler.Method.Name,
                                      ((IMethod)annotation.Annotation.TargetElement).Name
                                  });

                    optimizations = EventInterceptionAdviceOptimizations.None;
                }
                else
                {
                    // This cast relies on ValidateAdvice having rejected targets that are not
                    // method definitions.
                    MethodDefDeclaration method = (MethodDefDeclaration)annotation.Annotation.TargetElement;

                    optimizations = EventInterceptionAdviceAnalyzer.GetOptimizations( this.AdviceWeaver.AspectWeaver, method );

                    // The reference carries the advice's generic context, so the transformation
                    // can call the handler in the right generic instantiation.
                    handler = new GenericMethodReference(method, annotation.GenericContext);
                }
            }
        }

    }

        #endregion
}
