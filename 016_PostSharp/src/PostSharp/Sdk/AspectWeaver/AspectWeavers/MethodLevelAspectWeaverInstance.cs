/*
 * Per-target state for method-level aspect weaving. It keeps the target's MethodBase, runs the
 * aspect's compile-time initialization against it, and exposes the target, its reflection method
 * and the aspect under method-level types.
 */
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class MethodLevelAspectWeaverInstance : AspectWeaverInstance
    {
        private readonly MethodBase targetMethod;

        protected MethodLevelAspectWeaverInstance( MethodLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
            : base( aspectWeaver, aspectInstanceInfo )
        {
            // A target whose reflection object is not a MethodBase fails here with
            // InvalidCastException.
            this.targetMethod = (MethodBase) this.TargetReflectionObject;
        }


        public override void InitializeAspect()
        {
            base.InitializeAspect();

            IMethodLevelAspectBuildSemantics buildSemantics = this.Aspect as IMethodLevelAspectBuildSemantics;

            if ( buildSemantics != null )
            {
                // Only aspects implementing IMethodLevelAspectBuildSemantics get
                // CompileTimeInitialize, with the target method and null, run through
                // ExecuteSafely after base initialization.
                this.AspectWeaver.ExecuteSafely( this.AspectWeaver.AspectType, () => buildSemantics.CompileTimeInitialize( this.targetMethod, null ) );
            }
        }


        public MethodBase TargetReflectionMethod
        {
            get { return this.targetMethod; }
        }

        public IMethod TargetMethod
        {
            get { return (IMethod) this.TargetElement; }
        }

        public IMethodLevelAspect MethodLevelAspect
        {
            get { return (IMethodLevelAspect) this.Aspect; }
        }
    }
}
