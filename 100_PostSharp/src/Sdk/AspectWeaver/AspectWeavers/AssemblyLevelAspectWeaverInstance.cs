/*
 * Binds an assembly-level aspect to the assembly it targets. The constructor takes the reflection
 * object that the base class resolved and keeps it typed as an Assembly. InitializeAspect first
 * runs the base initialization, then passes that assembly to the aspect's build-time initializer
 * if the aspect has one. Concrete weavers derive from this class and supply the transformations.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Represents an instance of a given version of <see cref="AspectWeaver"/>.
    /// </summary>
    public abstract class AssemblyLevelAspectWeaverInstance : AspectWeaverInstance
    {
        /// <summary>
        /// Set once by the constructor and never reassigned, so the property and the initializer
        /// always see the same assembly.
        /// </summary>
        private readonly System.Reflection.Assembly targetReflectionAssembly;

        protected AssemblyLevelAspectWeaverInstance(AssemblyLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) 
            : base( aspectWeaver, aspectInstanceInfo)
        {
            // The cast runs once, when the instance is built. A target reflection object that is
            // not an Assembly fails here with an InvalidCastException, and a null value passes
            // through as null.
            this.targetReflectionAssembly = (System.Reflection.Assembly) this.TargetReflectionObject;
        }


        public IAssemblyLevelAspect AssemblyLevelAspect
        {
            get
            {
                return (IAssemblyLevelAspect) this.Aspect;
            }
        }

        public System.Reflection.Assembly TargetReflectionAssembly
        {
            get { return this.targetReflectionAssembly; }
        }

        public override void InitializeAspect()
        {
            base.InitializeAspect ();

            // Initialize the aspect.
            IAssemblyLevelAspectBuildSemantics buildSemantics = this.Aspect as IAssemblyLevelAspectBuildSemantics;
            // Aspects without the assembly-level build-semantics interface skip compile-time
            // initialization. Otherwise the call goes through ExecuteUserCode with the aspect type
            // rather than being invoked directly.
            if (buildSemantics != null)
                this.AspectWeaver.ExecuteUserCode(this.AspectWeaver.AspectType, delegate()
                                                            {
                                                                buildSemantics.CompileTimeInitialize(
                                                                    this.targetReflectionAssembly, null );
                                                                    });

                            
        }
      
    }
}
