/*
 * Weaves method-boundary advice, combining up to four handler methods of one aspect (entry,
 * success, exception and exit) into a single OnMethodBoundaryTransformation. ValidateAdvice
 * requires each handler to be a public method with exactly one MethodExecutionArgs parameter,
 * using the type that Initialize resolves. The nested group sorts its annotations by advice
 * attribute type into four handler slots and records each handler's optimizations. It then
 * prepares one transformation and hands a new instance of it to each method or constructor target.
 */
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using SR = PostSharp.Reflection;
using PostSharp.Sdk.Utilities;
using PostSharp.Extensibility;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// Weaves aspects that inherit from <see cref="PostSharp.Aspects.IMethodBoundaryAspect"/>.
    /// </summary>
    internal class OnMethodBoundaryAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// Signature of MethodExecutionArgs in the current module. ValidateAdvice compares handler
        /// parameters against it, so it is null until Initialize runs.
        /// </summary>
        private ITypeSignature methodExecutionArgsType;

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.AspectWeaver.Module;
            this.methodExecutionArgsType =
                module.Cache.GetItem(() => module.FindType(typeof(PostSharp.Aspects.MethodExecutionArgs)));
        }

        /// <summary>
        /// Validation stops at the first failure and writes one error. The checks are: the target
        /// is a method (LA0084), it has a single parameter of the argument type (LA0085), and it is
        /// public (LA0087). Only then is the base validation consulted.
        /// </summary>
        public override bool ValidateAdvice(IAnnotationInstance adviseAnnotation)
        {
            // Check the annotation refers to a method.
            MethodDefDeclaration handlerMethod = adviseAnnotation.TargetElement as MethodDefDeclaration;

            if (handlerMethod == null)
            {
                 AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0084", new object[]
                     {
                         adviseAnnotation.Value.Constructor.DeclaringType,
                         adviseAnnotation.TargetElement
                     });
                return false;
            }

            // Check the method has a single parameter.
            if (handlerMethod.Parameters.Count != 1 ||
                !handlerMethod.Parameters[0].ParameterType.Equals(this.methodExecutionArgsType))
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0085", new object[]
                     {
                         adviseAnnotation.Value.Constructor.DeclaringType,
                         adviseAnnotation.TargetElement
                     });
                return false;
            }

            // Check the method is public.
            if (handlerMethod.Visibility != SR::Visibility.Public)
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0087", new object[]
                     {
                         adviseAnnotation.Value.Constructor.DeclaringType,
                         adviseAnnotation.TargetElement
                     });
                return false;
            }

            // Defer to the base validation.
            return base.ValidateAdvice(adviseAnnotation);
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new OnMethodBoundaryAdviceGroup(this);
        }

        private class OnMethodBoundaryAdviceGroup : PointcutAwareAdviceGroup
        {
            /// <summary>
            /// A handler slot stays null when the aspect has no advice of that kind, and it is
            /// passed to the transformation as null.
            /// </summary>
            private GenericMethodReference onEntryMethod;
            private GenericMethodReference onSuccessMethod;
            private GenericMethodReference onExceptionMethod;
            private GenericMethodReference onExitMethod;
            private OnMethodBoundaryTransformation transformation;
            /// <summary>
            /// Every optimization field starts at the same preset value. That value is what reaches
            /// the transformation for any advice kind without a handler. SetHandler overwrites the
            /// field when an advice of its kind is found.
            /// </summary>
            private MethodExecutionAdviceOptimizations onEntryOpt = (MethodExecutionAdviceOptimizations) 8191;
            private MethodExecutionAdviceOptimizations onSuccessOpt = (MethodExecutionAdviceOptimizations) 8191;
            private MethodExecutionAdviceOptimizations onExceptionOpt = (MethodExecutionAdviceOptimizations) 8191;
            private MethodExecutionAdviceOptimizations onExitOpt = (MethodExecutionAdviceOptimizations) 8191;

            /// <summary>
            /// Unlike method interception, this group's targets include instance and static
            /// constructors as well as methods. Abstract members are excluded.
            /// </summary>
            public OnMethodBoundaryAdviceGroup(AdviceWeaver parent)
                : base(parent, MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor, MulticastAttributes.NonAbstract)
            {
            }

            protected override void Initialize()
            {
                base.Initialize();

                foreach (IAnnotationInstance annotation in this.Annotations)
                {
                    // Annotations are dispatched by the full name of the advice attribute type. An
                    // annotation whose type matches none of the four names is silently ignored.
                    switch (((INamedType) annotation.Value.Constructor.DeclaringType).Name)
                    {
                        case "PostSharp.Aspects.Advices.OnMethodEntryAdvice":
                            SetHandler(ref this.onEntryMethod, out this.onEntryOpt, annotation);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodExitAdvice":
                            SetHandler(ref this.onExitMethod, out this.onExitOpt, annotation);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodExceptionAdvice":
                            SetHandler(ref this.onExceptionMethod, out this.onExceptionOpt, annotation);
                            break;

                        case "PostSharp.Aspects.Advices.OnMethodSuccessAdvice":
                            SetHandler(ref this.onSuccessMethod, out this.onSuccessOpt, annotation);
                            break;
                    }
                }

                // Create the group-wide transformation.
                this.transformation = new OnMethodBoundaryTransformation( this.AdviceWeaver.AspectWeaver,
                    this.onEntryMethod,
                    this.onEntryOpt,
                    this.onExceptionMethod,
                    this.onExceptionOpt,
                    this.onExitMethod,
                    this.onExitOpt,
                    this.onSuccessMethod,
                    this.onSuccessOpt);

                // Prepared once per group, before any per-target instance is created.
                this.PrepareTransformation(this.transformation);
            }


            protected override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                MetadataDeclaration targetElement,
                AspectWeaverTransformationAdder adder)
            {
                // Called for each target element.

                AspectWeaverTransformationInstance transformationInstance =
                    this.transformation.CreateInstance(aspectWeaverInstance, null);

                adder.Add(targetElement, transformationInstance);
            }


            /// <summary>
            /// Fills one handler slot. If the slot is already taken, it writes LA0059 naming the
            /// aspect type and both methods, keeps the first handler, and sets that kind's
            /// optimizations to 0. Otherwise it analyzes the handler's optimizations and stores a
            /// reference with an empty generic map. For example, OnMethodEntryAdvice on methods A
            /// and then B leaves onEntryMethod pointing to A, with onEntryOpt set to 0.
            /// </summary>
            private void SetHandler( ref GenericMethodReference handler, out MethodExecutionAdviceOptimizations optimizations, IAnnotationInstance annotation )
            {
                if ( handler != null )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0059", new object[]{ this.AdviceWeaver.AspectWeaver.AspectType, handler.Method.Name, ((IMethod) annotation.TargetElement).Name});
                    optimizations = 0;
                }
                else
                {
                    // The cast relies on ValidateAdvice having accepted only method targets.
                    MethodDefDeclaration handlerMethod = ( MethodDefDeclaration ) annotation.TargetElement;

                    optimizations = MethodExecutionAdviceAnalyzer.GetOptimizations( handlerMethod );
                    handler = new GenericMethodReference( handlerMethod, GenericMap.Empty );
                }
            }

        }
    }

}
