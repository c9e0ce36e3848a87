/*
 * Maps a method-interception advice method's call to MethodInterceptionArgs.get_Method onto the
 * Method bit of MethodInterceptionAdviceOptimizations. Initialize registers that single lookup. It
 * then passes the optimization attribute's constructor, resolved through the module cache, and the
 * enum's serialization type to the base Initialize.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    using PostSharp.Aspects.Internals;
    using PostSharp.Aspects;
    using PostSharp.Extensibility;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.TypeSignatures;

    internal class MethodInterceptionAdviceAnalyzer : AdviceAnalyzer
    {
        /// <summary>
        /// Method is the only advice-specific optimization bit. The requirement set combines
        /// Proceed with MethodInterceptionAdviceMask.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags
            = new AdviceAnalyzerFlags( (long) MethodInterceptionAdviceOptimizations.Method,
                                       (long) AspectOptimizations.PublicCallees,
                                       (long) (AspectRequirements.Proceed | AspectRequirements.MethodInterceptionAdviceMask),
                                       (long) AspectOptimizations.MethodExecutionAdviceUsage,
                                       typeof(MethodInterceptionAdviceOptimizationAttribute) );


        public MethodInterceptionAdviceAnalyzer()
            : base( flags )
        { }
        
        public override void Initialize( ModuleDeclaration module )
        {
			IType eventArgsTypeSig = (IType)module.FindType( typeof( MethodInterceptionArgs ) );
    
			MethodExecutionLookups.Add( (IMethod)module.FindMethod( eventArgsTypeSig, "get_Method" ), (long) MethodInterceptionAdviceOptimizations.Method );

			IType adviceArgsType = (IType) module.Cache.GetItem( delegate()
			{
				return module.FindType( typeof(MethodInterceptionAdviceOptimizationAttribute ));
			} );

			IMethod constructor = module.FindMethod( adviceArgsType, ".ctor" );
			SerializationType signatureType = SerializationType.GetSerializationType( module.FindType( typeof( MethodInterceptionAdviceOptimizations ) ) );


			Initialize( module, constructor, signatureType );
        }


		/// <summary>
		/// Hides the base GetOptimizations. The static flags object returns a long, which is cast
		/// here to the interception enum, so callers need no analyzer instance.
		/// </summary>
		public static new MethodInterceptionAdviceOptimizations GetOptimizations( MethodDefDeclaration method )
        {
            return (MethodInterceptionAdviceOptimizations) flags.GetOptimizations( method );
        }


    }


}
