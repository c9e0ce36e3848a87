/*
 * Holds the state of one field-level aspect instance while weaving. The constructor casts the
 * base's reflection object to FieldInfo and keeps it. InitializeAspect runs base initialization,
 * then passes BuildSemanticsTask a delegate that hands that field to CompileTimeInitialize when
 * the aspect supports build semantics. Extra properties cast the target element and the aspect to
 * their field-level types.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;
using System.Reflection;
namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class FieldLevelAspectWeaverInstance : AspectWeaverInstance
    {

        private readonly FieldInfo targetReflectionField;

        protected FieldLevelAspectWeaverInstance(FieldLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
          : base(aspectWeaver, aspectInstanceInfo)
        {
            // Throws InvalidCastException at construction when the reflection object is not a
            // FieldInfo; null passes through.
            this.targetReflectionField = (FieldInfo)this.TargetReflectionObject;
        }

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            // The as-cast yields null for aspects without build semantics, and they skip the hook.
            IFieldLevelAspectBuildSemantics aspectBuildSemantics = this.Aspect as IFieldLevelAspectBuildSemantics;
            if (aspectBuildSemantics != null)
                this.AspectWeaver.BuildSemanticsTask(this.AspectWeaver.AspectType, delegate
                {
                    aspectBuildSemantics.CompileTimeInitialize(this.targetReflectionField, null);
                });
        }

        public FieldInfo TargetReflectionField
        {
            get { return this.targetReflectionField; }
        }

        public IField TargetField
        {
            // Matches the IField check in FieldLevelAspectWeaver.ValidateAspectInstance; a target
            // that is not an IField throws here.
            get { return (IField)this.TargetElement; }
        }

        public IFieldLevelAspect FieldLevelAspect
        {
            // Direct cast; it throws when the aspect does not implement IFieldLevelAspect.
            get { return (IFieldLevelAspect)this.Aspect; }
        }

    }
}
