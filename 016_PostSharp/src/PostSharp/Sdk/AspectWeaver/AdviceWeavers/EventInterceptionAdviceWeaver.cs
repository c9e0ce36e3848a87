/*
 * Validates event-interception advice methods and weaves them into events. ValidateAdvice accepts
 * only public methods that take exactly one EventInterceptionArgs parameter, and reports an error
 * otherwise. The group collects the add, remove and invoke handler advices of one aspect and
 * builds a single EventInterceptionTransformation from them. For each target event, it attaches
 * one instance of that transformation to every accessor method of the event. Initialize must run
 * before ValidateAdvice, because the parameter check compares against the type that Initialize
 * resolves.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    using System;
    using PostSharp.Aspects;
    using PostSharp.Extensibility;
    using PostSharp.Reflection;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Aspects.Internals;
    using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
    using PostSharp.Sdk.AspectWeaver.Transformations;
    using PostSharp.Sdk.Extensibility;
    using PostSharp.Sdk.Utilities;

    internal class EventInterceptionAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// EventInterceptionArgs as resolved in the current module; it is null until Initialize
        /// runs.
        /// </summary>
        private ITypeSignature eventInterceptionArgsType;

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.AspectWeaver.Module;

            // Kept as a type signature so that ValidateAdvice can compare it with Equals against a
            // parameter type.
            this.eventInterceptionArgsType = module.Cache.GetItem( delegate()
            {
                return (ITypeSignature) module.FindType( typeof (EventInterceptionArgs) );
            } );
        }


        public override bool ValidateAdvice( IAnnotationInstance adviseAnnotation )
        {
            // An event-interception advice can only be applied on a method.
            MethodDefDeclaration method = adviseAnnotation.TargetElement as MethodDefDeclaration;

            // A target that is not a method reports LA0084, naming the advice attribute type and
            // the target.
            if ( method == null )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0084",
                                                          new object[]
                                                              {
                                                                  adviseAnnotation.Value.Constructor.DeclaringType,
                                                                  adviseAnnotation.TargetElement
                                                              } );
                return false;
            }

            // Rejects any parameter count other than one, and then a single parameter of another
            // type, both as LA0085. Count is checked first, so Parameters[0] is never read on an
            // empty list.
            if ( method.Parameters.Count != 1 || !method.Parameters[0].ParameterType.Equals( this.eventInterceptionArgsType ))
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0085",
                                                          new object[]
                                                              {
                                                                  adviseAnnotation.Value.Constructor.DeclaringType,
                                                                  adviseAnnotation.TargetElement
                                                              } );
                return false;
            }

            // Only Public passes; an advice method with any other visibility reports LA0087.
            if ( method.Visibility != Visibility.Public )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0087",
                                                          new object[]
                                                              {
                                                                  adviseAnnotation.Value.Constructor.DeclaringType,
                                                                  adviseAnnotation.TargetElement
                                                              } );
                return false;
            }
            
            // Base validation runs only after all three checks pass.
            return base.ValidateAdvice( adviseAnnotation );
        }

        /// <summary>
        /// Creates an advice group.
        /// </summary>
        protected override AdviceGroup CreateAdviceGroup()
        {
            return new EventInterceptionAdviceGroup( this );
        }

        /// <summary>
        /// Holds, per aspect, at most one add, one remove and one invoke handler, each with its
        /// optimization flags, and the single transformation built from them.
        /// </summary>
        private class EventInterceptionAdviceGroup : PointcutAwareAdviceGroup
        {
            private GenericMethodReference addMethod;
            private GenericMethodReference removeMethod;
            private GenericMethodReference fireMethod;
			/// <summary>
			/// Defaults used when no advice of a kind is present: Event together with PublicCallees
			/// and MethodExecutionAdviceUsage, combined as long values before the cast.
			/// </summary>
			private EventInterceptionAdviceOptimizations addOpt = (EventInterceptionAdviceOptimizations)((long) EventInterceptionAdviceOptimizations.Event | (long) AspectOptimizations.PublicCallees | (long) AspectOptimizations.MethodExecutionAdviceUsage);
			private EventInterceptionAdviceOptimizations removeOpt = (EventInterceptionAdviceOptimizations)((long) EventInterceptionAdviceOptimizations.Event | (long) AspectOptimizations.PublicCallees | (long) AspectOptimizations.MethodExecutionAdviceUsage);
			private EventInterceptionAdviceOptimizations fireOpt = (EventInterceptionAdviceOptimizations)((long) EventInterceptionAdviceOptimizations.Event | (long) AspectOptimizations.PublicCallees | (long) AspectOptimizations.MethodExecutionAdviceUsage);

            private EventInterceptionTransformation transformation;

            /// <summary>
            /// Matches events of any visibility, scope, abstraction, virtuality and generation that
            /// are managed and non-literal.
            /// </summary>
            public EventInterceptionAdviceGroup( AdviceWeaver parent )
                : base( parent, MulticastTargets.Event,
                        MulticastAttributes.AnyVisibility | MulticastAttributes.AnyScope |
                        MulticastAttributes.AnyAbstraction | MulticastAttributes.AnyVirtuality |
                        MulticastAttributes.Managed | MulticastAttributes.NonLiteral |
                        MulticastAttributes.AnyGeneration )
            { }

            protected override void Initialize()
            {
                base.Initialize();

                foreach ( IAnnotationInstance annotation in this.Annotations )
                {
                    // Dispatches on the full name of the advice attribute type. An annotation of
                    // any other type is skipped without an error.
                    switch ( ((INamedType) annotation.Value.Constructor.DeclaringType).Name )
                    {
                        case "PostSharp.Aspects.Advices.OnEventAddHandlerAdvice":
                            this.SetHandler( ref this.addMethod, out this.addOpt, annotation );
                            break;

                        case "PostSharp.Aspects.Advices.OnEventRemoveHandlerAdvice":
                            this.SetHandler( ref this.removeMethod, out this.removeOpt, annotation );
                            break;

                        case "PostSharp.Aspects.Advices.OnEventInvokeHandlerAdvice":
                            this.SetHandler( ref this.fireMethod, out this.fireOpt, annotation );
                            break;
                    }
                }

                // Built once per group, after all annotations are read. A handler kind with no
                // advice is passed as null with its default flags.
                this.transformation = new EventInterceptionTransformation( this.AdviceWeaver.AspectWeaver,
                                                                           this.MasterAnnotation.TargetElement.GetDisplayName(),
                                                                           this.addMethod, this.addOpt, this.removeMethod,
                                                                           this.removeOpt, this.fireMethod,
                                                                           this.fireOpt);

                this.PrepareTransformation( this.transformation );
            }


            protected override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance,
                                                            MetadataDeclaration targetElement,
                                                            AspectWeaverTransformationAdder adder )
            {

                // One instance is created per aspect instance and event, and the loop below
                // registers it on every accessor.
                AspectWeaverTransformationInstance eventInterceptionTransformationInstance =
                    this.transformation.CreateInstance( aspectWeaverInstance, (EventDeclaration) targetElement );

                EventDeclaration @event  = (EventDeclaration) targetElement;

                // The event itself receives only a null transformation; the interception instance
                // goes to its accessor methods.
                adder.AddNullTransformation( @event );

                // Members holds the event's semantic methods, and each one is registered with the
                // same instance.
                foreach ( MethodSemanticDeclaration semanticDeclaration in @event.Members )
                {
                    adder.Add( semanticDeclaration.Method, eventInterceptionTransformationInstance );
                }

            }


            private void SetHandler( ref GenericMethodReference handler,
                                     out EventInterceptionAdviceOptimizations optimizations,
                                     IAnnotationInstance annotation )
            {
                // A second advice of the same kind reports LA0059, naming both methods. The first
                // handler is kept, but that kind's optimizations become 0, because the out
                // parameter must be assigned before returning.
                if ( handler != null )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0059",
                                                              new object[]
                                                                  {
                                                                      this.AdviceWeaver.AspectWeaver.AspectType,
                                                                      handler.Method.Name,
                                                                      ((IMethod) annotation.TargetElement).Name
                                                                  } );
                    optimizations = 0;
                    return;
                }


                // The handler is referenced with an empty generic map, and its flags come from
                // EventInterceptionAdviceAnalyzer for that method.
                MethodDefDeclaration op = (MethodDefDeclaration) annotation.TargetElement;
                optimizations = EventInterceptionAdviceAnalyzer.GetOptimizations( op );
                handler = new GenericMethodReference( op, GenericMap.Empty );
            }
        }
    }
}
