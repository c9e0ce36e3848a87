/*
 * Maps a location-interception advice method's use of LocationInterceptionArgs onto
 * LocationInterceptionAdviceOptimizations flags. Initialize registers three getters, Location,
 * LocationName and LocationFullName, each against its own bit. It then passes the optimization
 * attribute's constructor and the enum's serialization type to the base Initialize. The static
 * GetOptimizations returns those flags for a given method.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    using PostSharp.Aspects;
    using PostSharp.Aspects.Internals;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.TypeSignatures;
    using PostSharp.Sdk.Extensibility;

    internal class LocationInterceptionAdviceAnalyzer : AdviceAnalyzer
    {
        /// <summary>
        /// The optimization bits are the union of the same three flags registered in Initialize, so
        /// each registered getter has a matching bit here.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags
            = new AdviceAnalyzerFlags( (long) (LocationInterceptionAdviceOptimizations.Location | LocationInterceptionAdviceOptimizations.LocationName |  LocationInterceptionAdviceOptimizations.LocationFullName),
                                       (long) AspectOptimizations.PublicCallees,
                                       (long) (AspectRequirements.Proceed | AspectRequirements.LocationInterceptionAdviceMask),
                                       (long) AspectOptimizations.MethodExecutionAdviceUsage,
                                       typeof(LocationInterceptionAdviceOptimizationAttribute) );


        public LocationInterceptionAdviceAnalyzer()
            : base( flags )
        { }

        public override void Initialize( ModuleDeclaration module )
        {
			IType argumentTypeSig = (IType)module.FindType( typeof( LocationInterceptionArgs ) );
            // Each getter is found by its accessor name on LocationInterceptionArgs. For example,
            // a method calling get_LocationName is linked to the LocationName bit.
            MethodExecutionLookups.Add((IMethod)module.FindMethod(argumentTypeSig, "get_Location"), (long) LocationInterceptionAdviceOptimizations.Location);
            MethodExecutionLookups.Add((IMethod)module.FindMethod(argumentTypeSig, "get_LocationName"), (long) LocationInterceptionAdviceOptimizations.LocationName);
            MethodExecutionLookups.Add((IMethod)module.FindMethod(argumentTypeSig, "get_LocationFullName"), (long) LocationInterceptionAdviceOptimizations.LocationFullName);
    
			IType adviceArgsType = (IType) module.Cache.GetItem( delegate()
			{
				return module.FindType( typeof(LocationInterceptionAdviceOptimizationAttribute ));
			} );

			IMethod constructor = module.FindMethod( adviceArgsType, ".ctor" );
			SerializationType signatureType = SerializationType.GetSerializationType( module.FindType( typeof( LocationInterceptionAdviceOptimizations ) ) );


			Initialize( module, constructor, signatureType );
        }


		/// <summary>
		/// Hides the base method. The cast only reinterprets the long read through the static flags
		/// object.
		/// </summary>
		public static new LocationInterceptionAdviceOptimizations GetOptimizations( MethodDefDeclaration method )
        {
            return (LocationInterceptionAdviceOptimizations) flags.GetOptimizations( method );
        }

    }
}
