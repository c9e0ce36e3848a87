/*
 * Maps an event-interception advice method's use of EventInterceptionArgs onto
 * EventInterceptionAdviceOptimizations flags. Initialize registers the Event getter in
 * MethodExecutionLookups, then passes the optimization attribute's constructor and the
 * serialization type of the flags enum to the base Initialize. GetOptimizations casts the flags
 * read for a method through the shared static AdviceAnalyzerFlags.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    using PostSharp.Aspects;
    using PostSharp.Aspects.Internals;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.TypeSignatures;
    using PostSharp.Sdk.Extensibility;

    internal class EventInterceptionAdviceAnalyzer : AdviceAnalyzer
    {
        /// <summary>
        /// Event is the only advice-specific optimization bit given here. The requirement set
        /// combines Proceed with EventInterceptionAdviceMask.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags
            = new AdviceAnalyzerFlags( (long) EventInterceptionAdviceOptimizations.Event,
                                       (long) AspectOptimizations.PublicCallees,
                                       (long) (AspectRequirements.Proceed | AspectRequirements.EventInterceptionAdviceMask),
                                        (long) AspectOptimizations.MethodExecutionAdviceUsage,
                                       typeof(EventInterceptionAdviceOptimizationAttribute) );

                                                            
        public EventInterceptionAdviceAnalyzer()
            : base( flags )
        { }

        public override void Initialize( ModuleDeclaration module )
        {
			IType argumentTypeSig = (IType)module.FindType( typeof( EventInterceptionArgs ) );
            MethodExecutionLookups.Add((IMethod)module.FindMethod(argumentTypeSig, "get_Event"), (long) EventInterceptionAdviceOptimizations.Event);
    
			// The attribute type is resolved through the module cache, and its constructor is then
			// found by the name .ctor.
			IType adviceArgsType = (IType) module.Cache.GetItem( delegate()
			{
				return module.FindType( typeof(EventInterceptionAdviceOptimizationAttribute ));
			} );

			IMethod constructor = module.FindMethod( adviceArgsType, ".ctor" );
			SerializationType signatureType = SerializationType.GetSerializationType( module.FindType( typeof( EventInterceptionAdviceOptimizations ) ) );

			Initialize( module, constructor, signatureType );
        }


		public static new EventInterceptionAdviceOptimizations GetOptimizations( MethodDefDeclaration method )
        {
            return (EventInterceptionAdviceOptimizations) flags.GetOptimizations( method );
        }

    }
}
