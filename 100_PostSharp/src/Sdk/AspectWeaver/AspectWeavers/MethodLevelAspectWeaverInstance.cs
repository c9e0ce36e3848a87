/*
 * Binds a method-level aspect to its target method or constructor. The constructor keeps the
 * resolved reflection object as a MethodBase, and InitializeAspect hands it to the aspect's
 * build-time initializer when one is implemented. Validate runs the base checks, then checks the
 * target's return type and each parameter type in order, and returns false at the first type that
 * is rejected. TargetMethod and MethodLevelAspect expose the target element and the aspect through
 * casts.
 */
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class MethodLevelAspectWeaverInstance : AspectWeaverInstance
    {
        #region Fields

        /// <summary>
        /// Typed as MethodBase, so it can hold either a MethodInfo or a ConstructorInfo.
        /// </summary>
        private readonly MethodBase targetReflectionMethod;

        #endregion

        #region Constructors

        protected MethodLevelAspectWeaverInstance(MethodLevelAspectWeaver aspectWeaver,
            AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            // Cast once at construction. A reflection object of another kind throws an
            // InvalidCastException here.
            this.targetReflectionMethod = (MethodBase) this.TargetReflectionObject;
        }

        #endregion

        #region Methods

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // Initialize the aspect.
            IMethodLevelAspectBuildSemantics buildSemantics = this.Aspect as IMethodLevelAspectBuildSemantics;
            // The initializer runs only for aspects implementing the method-level build-semantics
            // interface, and goes through ExecuteUserCode with the aspect type.
            if (buildSemantics != null)
                this.AspectWeaver.ExecuteUserCode(this.AspectWeaver.AspectType,
                                            delegate()
                                                {
                                                    buildSemantics.CompileTimeInitialize(this.targetReflectionMethod,
                                                                                          null);
                                                });
            
        }

        /// <summary>
        /// Checks whether the aspect can be applied to <see cref="AspectWeaverInstance.TargetElement" />,
        /// considering its <see cref="AspectWeaverInstance.Aspect" />.
        /// </summary>
        /// <returns>
        /// <b>true</b> if target can be weaved, <b>false</b> if any element cannot be validated.
        /// </returns>
        public override bool Validate()
        {
            // If the base checks fail, no signature is inspected.
            if (!base.Validate())
                return false;

            IMethod targetMethod = this.TargetMethod;

            // The return type is checked before the parameters, and the first rejected type ends
            // validation. Example: for int F(string a, long b) the checks are int, string, long in
            // that order. If string is rejected, long is never checked.
            if (!this.ValidateTargetTypeSignature(targetMethod.ReturnType))
                return false;

            // A method with no parameters skips the loop, so only its return type is checked.
            for (int iParameter = 0; iParameter < targetMethod.ParameterCount; iParameter++)
            {
                if (!this.ValidateTargetTypeSignature(targetMethod.GetParameterType(iParameter)))
                    return false;
            }

            return true;
        }

        #endregion

        #region Properties

        public MethodBase TargetReflectionMethod
        {
            get { return this.targetReflectionMethod; }
        }

        public IMethod TargetMethod
        {
            // The cast is repeated on every access, and a target element that is not an IMethod
            // throws at that point.
            get { return (IMethod) this.TargetElement; }
        }

        #endregion

        public IMethodLevelAspect MethodLevelAspect
        {
            get { return (IMethodLevelAspect)this.Aspect; }
        }

    }
}
