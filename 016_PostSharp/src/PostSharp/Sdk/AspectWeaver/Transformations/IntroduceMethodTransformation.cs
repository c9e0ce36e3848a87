/*
 * Adds a single method from an aspect to a target type during weaving. The transformation keeps
 * the handler method's static introduction info, and CreateInstance binds it to a weaver instance.
 * Implement on that instance decides through TryGetIntroducedMethodInfo whether to weave. If it
 * should, Implement hands the handler and the resulting info to ImplementMethod.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.AspectWeaver.Transformations;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal class IntroduceMethodTransformation : IntroduceMemberTransformation
    {
        /// <summary>
        /// Carries HandlerMethod, the method copied into the target; it is also passed to
        /// TryGetIntroducedMethodInfo.
        /// </summary>
        private readonly IntroduceMemberStaticInfo introduceMemberStaticInfo;

        public IntroduceMethodTransformation(AspectWeaver parentAspectWeaver, IntroduceMemberStaticInfo introduceMemberStaticInfo)
            : base(parentAspectWeaver, introduceMemberStaticInfo.HandlerMethod.Name)
        {
            this.introduceMemberStaticInfo = introduceMemberStaticInfo;
        }

        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new IntroduceMethodTransformationInstance(this, aspectWeaverInstance);
        }

        /// <summary>
        /// The semantic argument is ignored; the name shown is always the handler method's.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return string.Format("Introduce method {0}", this.introduceMemberStaticInfo.HandlerMethod.Name);
        }

        class IntroduceMethodTransformationInstance : IntroduceMemberTransformationInstance
        {
            private readonly IntroduceMethodTransformation parent;

            public IntroduceMethodTransformationInstance(IntroduceMethodTransformation parent, AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }

            public override void Implement(AspectInfrastructure.TransformationContext context)
            {
                MethodDefDeclaration handler = this.parent.introduceMemberStaticInfo.HandlerMethod;
                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

                bool introduceMethod;
                IntroduceMemberInfo introduceMemberInfo;

                // A false result ends the step with nothing woven.
                if (!this.TryGetIntroducedMethodInfo(targetType, handler,
                                                     this.parent.introduceMemberStaticInfo, out introduceMemberInfo,
                                                     out introduceMethod))
                    return;

                // Even when the lookup succeeds, the out flag can call off the introduction, so
                // both checks must pass before ImplementMethod runs.
                if (!introduceMethod)
                    return;

                this.ImplementMethod(context, targetType, this.parent.introduceMemberStaticInfo.HandlerMethod, introduceMemberInfo);
            }
        }
    }
}
