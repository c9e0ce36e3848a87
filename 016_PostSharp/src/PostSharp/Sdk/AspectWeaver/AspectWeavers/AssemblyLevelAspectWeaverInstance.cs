/*
 * Holds the state of one assembly-level aspect instance while weaving. The constructor casts the
 * base's reflection object to Assembly and keeps it in a field. InitializeAspect runs base
 * initialization, then, if the aspect supports build semantics, hands a delegate to the weaver's
 * BuildSemanticsTask. That delegate calls CompileTimeInitialize with the stored assembly.
 */
using PostSharp.Aspects;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;
using System.Reflection;
using System.Runtime.InteropServices;
namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class AssemblyLevelAspectWeaverInstance : AspectWeaverInstance
    {

        private readonly Assembly targetReflectionAssembly;

        /// <summary>
        /// Initializes a new <see cref="AssemblyLevelAspectWeaverInstance"/>.
        /// </summary>
        protected AssemblyLevelAspectWeaverInstance(AssemblyLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
          : base(aspectWeaver, aspectInstanceInfo)
        {
            // Cast once at construction; a reflection object that is not an Assembly throws
            // InvalidCastException here, while null passes through.
            this.targetReflectionAssembly = (Assembly)this.TargetReflectionObject;


        }

        /// <summary>
        /// Gets the <see cref="IAssemblyLevelAspect"/> of the current aspect instance (shortcut for
        /// <see cref="AspectWeaverInstance.Aspect"/>).
        /// </summary>
        public IAssemblyLevelAspect AssemblyLevelAspect
        {
            // Direct cast, so it throws when the aspect does not implement IAssemblyLevelAspect.
            get { return (IAssemblyLevelAspect)this.Aspect; }
        }

        /// <summary>
        /// Exposes the stored assembly through the _Assembly interface.
        /// </summary>
        public _Assembly TargetReflectionAssembly
        {
            get { return this.targetReflectionAssembly; }
        }

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // The as-cast gives null for aspects without build semantics, and they skip the
            // compile-time hook.
            IAssemblyLevelAspectBuildSemantics aspectBuildSemantics = this.Aspect as IAssemblyLevelAspectBuildSemantics;
            if (aspectBuildSemantics != null)
                this.AspectWeaver.BuildSemanticsTask(this.AspectWeaver.AspectType, delegate
                {
                    // The second argument is always null here.
                    aspectBuildSemantics.CompileTimeInitialize(this.targetReflectionAssembly, null);
                });
        }
    }
}
