/*
 * Weaves method-interception advice. ValidateAdvice accepts an advice annotation only if it sits
 * on a public method taking exactly one MethodInterceptionArgs parameter. The nested group turns
 * that single handler into one MethodInterceptionTransformation. Initialize must run before
 * ValidateAdvice, because the parameter check compares against the argument type it resolves. The
 * group prepares its transformation once in its own Initialize, rejects constructors in
 * ValidateTarget, and then gives each accepted target its own instance of that transformation.
 */
using System;

using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Aspects.Internals;
using SR = PostSharp.Reflection;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// Weaves a <see cref="PostSharp.Aspects.IMethodInterceptionAspect"/>.
    /// </summary>
    internal sealed class MethodInterceptionAdviceWeaver : AdviceWeaver
    {
        /// <summary>
        /// Signature of MethodInterceptionArgs in the module being woven. The single-parameter
        /// check in ValidateAdvice compares the handler's parameter type against it, so it is null
        /// until Initialize has run.
        /// </summary>
        private ITypeSignature methodInterceptionArgsType;

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.AspectWeaver.Module;
            // Obtained through the module cache, so repeated initializations in the same module
            // reuse the cached lookup result.
            this.methodInterceptionArgsType =
                 module.Cache.GetItem(() => module.FindType(typeof(PostSharp.Aspects.MethodInterceptionArgs)));
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new OnMethodInvocationGroup(this);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first rule broken, writing exactly one error
        /// and returning false. The target must be a method (LA0084), take exactly one parameter of
        /// the argument type (LA0085), and be public (LA0087). Only an advice that passes all three
        /// reaches the base validation.
        /// </summary>
        public override bool ValidateAdvice(IAnnotationInstance adviseAnnotation)
        {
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
                 !handlerMethod.Parameters[0].ParameterType.Equals(this.methodInterceptionArgsType))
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

        private class OnMethodInvocationGroup : PointcutAwareAdviceGroup
        {
            private MethodInterceptionTransformation transformation;

            /// <summary>
            /// Selects method targets that are not abstract. ValidateTarget narrows this further
            /// for each concrete target.
            /// </summary>
            public OnMethodInvocationGroup(AdviceWeaver parent)
                : base(parent, MulticastTargets.Method, MulticastAttributes.NonAbstract)
            {
            }

            protected override void Initialize()
            {
                base.Initialize();

                // A group of this weaver carries exactly one advice annotation, because the
                // transformation is built from the single handler at Annotations[0]. Any other
                // count throws.
                if (this.Annotations.Count != 1) throw new AssertionFailedException("Expected one and only one annotation.");

                // Get the method reference.
                MethodDefDeclaration handlerMethod = (MethodDefDeclaration) this.Annotations[0].TargetElement;

                // Determine optimizations.
                MethodInterceptionAdviceOptimizations optimizations = MethodInterceptionAdviceAnalyzer.GetOptimizations(handlerMethod);

                // Prepare a transformation.
                GenericMethodReference handlerMethodRef = new GenericMethodReference(handlerMethod, GenericMap.Empty);
                this.transformation = new MethodInterceptionTransformation(this.AdviceWeaver.AspectWeaver,
                     handlerMethodRef,
                     optimizations);
                // Preparation happens once per group, before ProvideTransformations creates any
                // per-target instance.
                this.PrepareTransformation(this.transformation);
            }

            /// <summary>
            /// Every target gets a new instance bound to the given aspect weaver instance. All of
            /// these instances share the transformation prepared in Initialize.
            /// </summary>
            protected override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                 MetadataDeclaration targetElement,
                 AspectWeaverTransformationAdder adder)
            {
                // Called for each target element.
                adder.Add(targetElement, this.transformation.CreateInstance(aspectWeaverInstance));
            }

            /// <summary>
            /// Base validation runs first, and only targets it accepts are checked by name. An
            /// instance constructor (.ctor) reports LA0113 and a static constructor (.cctor)
            /// reports LA0114. Both messages name the advice method and the declaring type, and
            /// returning false skips that target.
            /// </summary>
            protected override bool ValidateTarget(AspectWeaverInstance aspectWeaverInstance,
                 MetadataDeclaration target)
            {
                if (!base.ValidateTarget(aspectWeaverInstance, target))
                {
                    return false;
                }

                // Instance and static constructors cannot be intercepted.
                MethodDefDeclaration method = (MethodDefDeclaration) target;

                if (method.Name == ".ctor")
                {
                    AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0113", new object[]{this.MasterAnnotation.TargetElement, method.DeclaringType} );
                    return false;
                }
                if (method.Name == ".cctor")
                {
                    AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0114", new object[]{this.MasterAnnotation.TargetElement, method.DeclaringType} );
                    return false;
                }

                return true;
            }

        }
    }
}
