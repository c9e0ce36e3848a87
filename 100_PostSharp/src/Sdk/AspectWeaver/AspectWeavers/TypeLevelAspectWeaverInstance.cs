/*
 * Binds a type-level aspect to its target type. The constructor keeps the resolved reflection
 * object as a Type, and InitializeAspect runs the base initialization before passing that Type to
 * the aspect's build-time initializer when the aspect implements one. TypeLevelAspect exposes the
 * aspect cast to ITypeLevelAspect.
 */
using System;

using PostSharp.Aspects;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;
using System.Reflection.Emit;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Represents an instance of a given version of <see cref="AspectWeaver"/>.
    /// </summary>
    public abstract class TypeLevelAspectWeaverInstance : AspectWeaverInstance
    {
        /// <summary>
        /// Assigned only in the constructor and readonly, so it always refers to the same type.
        /// </summary>
        private readonly Type targetReflectionType;

        protected TypeLevelAspectWeaverInstance(TypeLevelAspectWeaver aspectWeaver, 
            AspectInstanceInfo aspectInstanceInfo) : base(aspectWeaver, aspectInstanceInfo)
        {
            // A reflection object that is not a Type makes this cast throw an InvalidCastException
            // at construction, and null passes through.
            this.targetReflectionType = (Type)this.TargetReflectionObject;
        }

        public ITypeLevelAspect TypeLevelAspect
        {
            get
            {
                return (ITypeLevelAspect) this.Aspect;
            }
        }

        public Type TargetReflectionType
        {
            get { return this.targetReflectionType; }
        }

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // Initialize the aspect.
            ITypeLevelAspectBuildSemantics buildSemantics = this.Aspect as ITypeLevelAspectBuildSemantics;
            // Skipped for aspects without the type-level build-semantics interface. Otherwise the
            // stored Type and a null second argument are passed through ExecuteUserCode.
            if (buildSemantics != null)
                this.AspectWeaver.ExecuteUserCode(this.AspectWeaver.AspectType, 
                                            delegate()
                                                {
                                                    buildSemantics.CompileTimeInitialize(
                                                        this.targetReflectionType, null );
                                                });
                
        }
          
    }
}
