/*
 * Records which members of the advice arguments a create-instance advice uses, so that the
 * matching optimization flags can be derived for a method. Initialize registers the Instance
 * getter of AdviceArgs against its lookup bit. It then hands the optimization attribute's
 * constructor and the flags enum's serialization type to the base analyzer. The static
 * GetOptimizations reads the result back through the same shared flag set.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    // This class seems misplaced because it doesn't analyze the weaver but to simplify the project structure and facilitate the ASAP
    // deployment of the performance improvement, we put the code here.

    internal class CreateInstanceAdviceAnalyzer : AdviceAnalyzer
    {

        /// <summary>
        /// Static, so the instance passed to the base constructor and the static GetOptimizations
        /// share one configuration. LookupInstance is the only lookup bit, matching the one method
        /// registered in Initialize.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags(
                /* Lookup methods taken into account*/ (long)(CreateInstanceOptimizations.LookupInstance),
                /* MethodSuccessExists */ (long)CreateInstanceOptimizations.MethodSuccessExists,
                /* AllAspects */ (long)CreateInstanceOptimizations.All,
                /* MemberVariableFlag */ (long)CreateInstanceOptimizations.DeclarationIdentifierVariable,
                /* Optimization attribute */ typeof(CreateInstanceOptimizationAttribute));  

        public CreateInstanceAdviceAnalyzer() : base( flags )
        {
        }
        public override void Initialize(ModuleDeclaration module)
        {
            INamedType argsType = (INamedType)module.FindType(typeof(AdviceArgs));
            this.MethodExecutionLookups.Add(module.FindMethod(argsType, "get_Instance"), (long)CreateInstanceOptimizations.LookupInstance);

            INamedType optimizationAttributeType = (INamedType)module.Cache.GetItem(()=> module.FindType(typeof(CreateInstanceOptimizationAttribute)));
            IMethod constructor = module.FindMethod(optimizationAttributeType, ".ctor");

            SerializationType enumType = SerializationType.GetSerializationType( module.FindType(typeof(CreateInstanceOptimizations)));

            this.Initialize(module, constructor, enumType);
        }

        public static PostSharp.Aspects.Internals.CreateInstanceOptimizations GetOptimizations(AspectWeaver aspectWeaver, MethodDefDeclaration method)
        {
            // A null result from the flag set becomes default, the enum's zero value, so callers
            // get a plain enum without a null check.
            return (PostSharp.Aspects.Internals.CreateInstanceOptimizations?)flags.GetOptimizations( aspectWeaver, method, true ) ?? default( PostSharp.Aspects.Internals.CreateInstanceOptimizations );
        }
    }
}
