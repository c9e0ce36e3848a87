using System;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;


namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Base class for aspect weavers operating on types.
    /// </summary>
    public abstract class TypeLevelAspectWeaverInstance : AspectWeaverInstance
    {
        private readonly Type targetType;

        /// <summary>
        /// Initializes a new <see cref="TypeLevelAspectWeaverInstance"/>.
        /// </summary>
        /// <param name="aspectWeaver">Aspect weaver.</param>
        /// <param name="aspectInstanceInfo">Information about the aspect instance.</param>
        protected TypeLevelAspectWeaverInstance(TypeLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            this.targetType = (Type)this.TargetReflectionObject;
        }

        /// <summary>
        /// Gets the instance of the governing aspect.
        /// </summary>
        public ITypeLevelAspect TypeLevelAspect
        {
            get { return (ITypeLevelAspect)this.Aspect; }
        }

        /// <summary>
        /// Gets the target type of aspect.
        /// </summary>
        public Type TargetReflectionType
        {
            get { return this.targetType; }
        }

        /// <summary>
        /// Initializes the aspect, at compile time.
        /// </summary>
        public override void InitializeAspect()
        {
            base.InitializeAspect();
            if (this.Aspect is ITypeLevelAspectBuildSemantics semantics)
            {
                this.AspectWeaver.EnqueueVoidTask( this.AspectWeaver.AspectType, () => semantics.CompileTimeInitialize( this.targetType, null ) );
            }
        }
    }
}
