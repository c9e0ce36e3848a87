using PostSharp.Aspects;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

// ReSharper disable once CheckNamespace
namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Represents the context of emission of instructions to initialize advice parameters. This struct
    /// is embedded into <see cref="InstructionBlock"/> objects use to hold variables resolved for a specific
    /// weaving instance of an advice (as opposed to the result of <see cref="AdviceParameterBinding.Validate"/>
    /// that is valid to all instantiations of the advice).
    /// </summary>
    public struct AdviceParameterBindingEmitContext
    {
        /// <summary>
        /// Gets or sets the field holding the value of the binding.
        /// </summary>
        public IField BindingField { get; set; }

        public AspectWeaverInstance AspectWeaverInstance { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="MetadataDeclaration"/> being currently woven.
        /// </summary>
        public MetadataDeclaration OriginalTargetDeclaration { get; set; }
        
        /// <summary>
        /// Gets or sets the <see cref="MetadataDeclaration"/> being currently woven and being a
        /// stand-in for the target, e.g. if the target is a field and it is being woven in the context
        /// of the access to this field, the <see cref="TargetDeclaration"/> is a synthesized method.
        /// </summary>
        public MetadataDeclaration TargetDeclaration { get; set; }
        public InstructionWriter InstructionWriter { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="MethodMappingWriter"/>. Can be null.
        /// </summary>

        public MethodMappingWriter MethodMappingWriter { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="State"/> for a specified advice parameter.
        /// </summary>
        public object State { get; set; }
    }
}
