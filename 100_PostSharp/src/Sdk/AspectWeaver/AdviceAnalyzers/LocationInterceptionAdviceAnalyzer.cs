/*
 * Derives location-interception advice optimizations from the argument members an advice touches.
 * Initialize registers four getters against their own lookup bits: three on
 * LocationLevelAdviceArgs and DeclarationIdentifier on AdviceArgs. It then hands the optimization
 * attribute constructor and the enum's serialization type to the base analyzer. The static flag
 * set is shared by the constructor and GetOptimizations, so both work from one configuration.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    // This class seems misplaced because it doesn't analyze the weaver but to simplify the project structure and facilitate the ASAP
    // deployment of the performance improvement, we put the code here.

    internal class LocationInterceptionAdviceAnalyzer : AdviceAnalyzer
    {

        /// <summary>
        /// The lookup mask is the union of exactly the four bits registered in Initialize;
        /// DeclarationIdentifierVariable alone forms the member-variable value.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags(
                /* Lookup methods taken into account*/ (long)(LocationInterceptionAdviceOptimizations.LookupLocation | LocationInterceptionAdviceOptimizations.LookupLocationName | LocationInterceptionAdviceOptimizations.LookupLocationFullName | LocationInterceptionAdviceOptimizations.LookupDeclarationIdentifier),
                /* MethodSuccessExists */ (long)LocationInterceptionAdviceOptimizations.MethodSuccessExists,
                /* AllAspects */ (long)LocationInterceptionAdviceOptimizations.All,
                /* MemberVariableFlag */ (long)(LocationInterceptionAdviceOptimizations.DeclarationIdentifierVariable ),
                /* Optimization attribute */ typeof(LocationInterceptionAdviceOptimizationAttribute));   

        public LocationInterceptionAdviceAnalyzer() : base( flags )
        {
        }
        public override void Initialize(ModuleDeclaration module)
        {
            // The location getters are looked up on LocationLevelAdviceArgs, while
            // DeclarationIdentifier is looked up on AdviceArgs, so two type handles are resolved.
            INamedType locationArgsType = (INamedType)module.FindType(typeof(LocationLevelAdviceArgs));
            INamedType adviceArgsType = (INamedType)module.FindType(typeof(AdviceArgs));
            this.MethodExecutionLookups.Add(module.FindMethod(locationArgsType, "get_Location"), (long)LocationInterceptionAdviceOptimizations.LookupLocation);
            this.MethodExecutionLookups.Add(module.FindMethod(adviceArgsType, "get_DeclarationIdentifier"), (long)LocationInterceptionAdviceOptimizations.LookupDeclarationIdentifier);

            // LocationName and LocationFullName each have their own bit, so using only a name is
            // recorded differently from reading the whole Location object.
            this.MethodExecutionLookups.Add(module.FindMethod(locationArgsType, "get_LocationName"), (long)LocationInterceptionAdviceOptimizations.LookupLocationName);
            this.MethodExecutionLookups.Add(module.FindMethod(locationArgsType, "get_LocationFullName"), (long)LocationInterceptionAdviceOptimizations.LookupLocationFullName);

            INamedType optimizationAttributeType = (INamedType)module.Cache.GetItem(()=>module.FindType(typeof(LocationInterceptionAdviceOptimizationAttribute)));
            IMethod constructor = module.FindMethod(optimizationAttributeType, ".ctor");

            SerializationType enumType = SerializationType.GetSerializationType(module.FindType(typeof(LocationInterceptionAdviceOptimizations)));

            this.Initialize(module, constructor, enumType);
        }

        public static PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations GetOptimizations(AspectWeaver aspectWeaver, MethodDefDeclaration method)
        {
            // A null result from the flag set falls back to default, the enum's zero value, so
            // callers need no null check.
            return (PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations?)flags.GetOptimizations( aspectWeaver, method, true ) ?? default( PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations );
        }

    }
}
