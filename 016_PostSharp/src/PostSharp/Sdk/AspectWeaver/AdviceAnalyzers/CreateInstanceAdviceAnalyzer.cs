/*
 * Maps what a create-instance advice method reads from AdviceArgs onto CreateInstanceOptimizations
 * flags. A single static AdviceAnalyzerFlags object holds the bit sets passed to the base
 * analyzer. Initialize registers the Instance and InstanceCredentials getters in
 * MethodExecutionLookups. It then hands the optimization attribute's constructor and the
 * serialization type of the flags enum to the base Initialize. GetOptimizations reads the flags
 * for a method back through the same static object.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    using PostSharp.Aspects;
    using PostSharp.Aspects.Internals;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.TypeSignatures;
    using PostSharp.Sdk.Extensibility;

    internal class CreateInstanceAdviceAnalyzer : AdviceAnalyzer
    {
        /// <summary>
        /// Shared by every instance and by the static GetOptimizations. Of the analyzers shown,
        /// this is the only one that sets CheckMethodSealed to false.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags( (long) (CreateInstanceOptimizations.InstanceCredentials | CreateInstanceOptimizations.Instance),
                                                                                     (long) AspectOptimizations.PublicCallees,
                                                                                     (long) (AspectRequirements.Proceed | AspectRequirements.CreateInstanceAdviceMask), 
                                                                                     (long) AspectOptimizations.MethodExecutionAdviceUsage,
                                                                                     typeof (CreateInstanceOptimizationAttribute) )
                                                                 {CheckMethodSealed = false};


    	public CreateInstanceAdviceAnalyzer()
            : base( flags )
        { }


        public override void Initialize( ModuleDeclaration module )
        {
			IType argumentTypeSig = (IType)module.FindType( typeof( AdviceArgs ) );
            // Each getter is paired with the one bit it stands for, so a method calling
            // get_Instance is linked to the Instance bit.
            MethodExecutionLookups.Add((IMethod)module.FindMethod(argumentTypeSig, "get_Instance"), (long) CreateInstanceOptimizations.Instance);
            MethodExecutionLookups.Add((IMethod)module.FindMethod(argumentTypeSig, "get_InstanceCredentials"), (long) CreateInstanceOptimizations.InstanceCredentials);

			IType adviceArgsType = (IType) module.Cache.GetItem( delegate()
			{
				return module.FindType( typeof(CreateInstanceOptimizationAttribute ));
			} );

			IMethod constructor = module.FindMethod( adviceArgsType, ".ctor" );
			SerializationType signatureType = SerializationType.GetSerializationType( module.FindType( typeof( CreateInstanceOptimizations ) ) );

			Initialize( module, constructor, signatureType );
        }

		/// <summary>
		/// Hides the base GetOptimizations and casts the long result to
		/// CreateInstanceOptimizations, so callers need no analyzer instance.
		/// </summary>
		public static new CreateInstanceOptimizations GetOptimizations( MethodDefDeclaration method )
        {
            return (CreateInstanceOptimizations) flags.GetOptimizations( method );
        }

    }
}
