/*
 * Binds a field-level aspect to its target field. The constructor keeps the resolved reflection
 * object as a FieldInfo. InitializeAspect runs the base initialization and then hands that field
 * to the aspect's build-time initializer when the aspect implements one. TargetField and
 * FieldLevelAspect expose the target element and the aspect through typed casts.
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
    public abstract class FieldLevelAspectWeaverInstance : AspectWeaverInstance
    {
        #region Fields
        private readonly FieldInfo targetReflectionField;

        #endregion

        protected FieldLevelAspectWeaverInstance(FieldLevelAspectWeaver aspectWeaver,
            AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            // Casts once at construction, so a reflection object that is not a FieldInfo throws an
            // InvalidCastException here, and null stays null.
            this.targetReflectionField = (FieldInfo) this.TargetReflectionObject;
        }

    #region Methods

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // Initialize the aspect.
            IFieldLevelAspectBuildSemantics buildSemantics = this.Aspect as IFieldLevelAspectBuildSemantics;
            // Aspects without the field-level build-semantics interface skip this step. The
            // initializer receives the stored FieldInfo and a null second argument, and runs
            // through ExecuteUserCode.
            if (buildSemantics != null)
                this.AspectWeaver.ExecuteUserCode(this.AspectWeaver.AspectType,
                                            delegate()
                                                {
                                                    buildSemantics.CompileTimeInitialize(
                                                        this.targetReflectionField, null);
                                                });
        }

        #endregion

        #region Properties

        public FieldInfo TargetReflectionField
        {
            get { return this.targetReflectionField; }
        }

        public IField TargetField
        {
            // The cast is repeated on every access, and a target element that is not an IField
            // throws at that point.
            get { return (IField) this.TargetElement;}
        }

        #endregion

        public IFieldLevelAspect FieldLevelAspect
        {
            get { return (IFieldLevelAspect)this.Aspect; }
        }

    }
}
