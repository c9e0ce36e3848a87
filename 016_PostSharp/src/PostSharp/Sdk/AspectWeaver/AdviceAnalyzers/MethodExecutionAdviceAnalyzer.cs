/*
 * Maps the members of MethodExecutionArgs, AdviceArgs and Arguments that a method-execution advice
 * method uses onto CommonMethodExecutionOptimizations bits. Initialize registers thirteen
 * accessors or methods in MethodExecutionLookups, each against one bit. It then passes the
 * constructor of MethodExecutionAdviceOptimizationAttribute and the serialization type of
 * MethodExecutionAdviceOptimizations to the base Initialize. The static GetOptimizations reads the
 * resulting flags for a method through the static AdviceAnalyzerFlags and casts them to
 * MethodExecutionAdviceOptimizations.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    using PostSharp.Aspects;
    using PostSharp.Aspects.Internals;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.TypeSignatures;
    using PostSharp.Sdk.Extensibility;

    internal sealed class MethodExecutionAdviceAnalyzer : AdviceAnalyzer
    {
        /// <summary>
        /// All of CommonMethodExecutionOptimizations is given as the optimization set, while
        /// results are cast to MethodExecutionAdviceOptimizations.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags
            = new AdviceAnalyzerFlags( (long) CommonMethodExecutionOptimizations.All,
                                       (long) AspectOptimizations.PublicCallees,
                                       (long) (AspectRequirements.Proceed | AspectRequirements.MethodExecutionAdviceMask),
                                       (long) AspectOptimizations.MethodExecutionAdviceUsage,
                                       typeof(MethodExecutionAdviceOptimizationAttribute) );


        public MethodExecutionAdviceAnalyzer()
            : base( flags )
        { }

        public override void Initialize( ModuleDeclaration module )
        {
			// Three types are looked up because the tracked members are spread across them.
			// Exception, return value, flow, method and tag members are on MethodExecutionArgs,
			// Instance is on AdviceArgs, and the argument setters are on Arguments.
			IType eventArgsTypeSig = (IType)module.FindType( typeof( MethodExecutionArgs ) );
			IType argumentTypeSig = (IType)module.FindType( typeof( Arguments ) );
            IType argumentCarrierSig = (IType)module.FindType( typeof( AdviceArgs ) );
    
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "get_Exception" ), (long) CommonMethodExecutionOptimizations.Exception );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "get_ReturnValue" ), (long) CommonMethodExecutionOptimizations.ReturnValue );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "set_ReturnValue" ), (long) CommonMethodExecutionOptimizations.SetReturnValue );
			// get_Instance and set_Instance are found on AdviceArgs rather than
			// MethodExecutionArgs, and they map to separate read and write bits.
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( argumentCarrierSig, "get_Instance" ), (long) CommonMethodExecutionOptimizations.Instance );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( argumentCarrierSig, "set_Instance" ), (long) CommonMethodExecutionOptimizations.SetInstance );
			// Only the setter of FlowBehavior is tracked, under the FlowBehavior bit. get_Method
			// maps to MethodExecutionInstance.
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "set_FlowBehavior" ), (long) CommonMethodExecutionOptimizations.FlowBehavior );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "get_Method" ), (long) CommonMethodExecutionOptimizations.MethodExecutionInstance );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "get_MethodExecutionTag" ), (long) CommonMethodExecutionOptimizations.GetMethodExecutionTag );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "set_MethodExecutionTag" ), (long) CommonMethodExecutionOptimizations.SetMethodExecutionTag );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "get_Arguments" ), (long) CommonMethodExecutionOptimizations.ArgumentsGetValue );
			// SetArgument, CopyFrom and set_Item all map to ArgumentsSetValue, so a call to any of
			// them sets the same bit. Reading arguments is tracked only through get_Arguments.
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( argumentTypeSig, "SetArgument" ), (long) CommonMethodExecutionOptimizations.ArgumentsSetValue );
            MethodExecutionLookups.Add( (IMethod)module.FindMethod( argumentTypeSig, "CopyFrom" ), (long) CommonMethodExecutionOptimizations.ArgumentsSetValue );
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( argumentTypeSig, "set_Item" ), (long) CommonMethodExecutionOptimizations.ArgumentsSetValue );
			


			// Resolved with a direct FindType call, without the module cache that the other
			// analyzers use for this lookup.
			IType adviceArgsType = (IType) module.FindType( typeof(MethodExecutionAdviceOptimizationAttribute ));

			IMethod constructor = module.FindMethod( adviceArgsType, ".ctor" );
			SerializationType signatureType = SerializationType.GetSerializationType( module.FindType( typeof( MethodExecutionAdviceOptimizations ) ) );

			Initialize( module, constructor, signatureType );
        }


		/// <summary>
		/// Hides the base method; the long from the static flags object is cast to the
		/// method-execution enum.
		/// </summary>
		public static new MethodExecutionAdviceOptimizations GetOptimizations( MethodDefDeclaration method )
        {
            return (MethodExecutionAdviceOptimizations) flags.GetOptimizations( method );
        }
        
    }


}
