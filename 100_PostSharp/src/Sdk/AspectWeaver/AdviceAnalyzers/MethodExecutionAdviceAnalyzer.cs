/*
 * Derives method-execution advice optimizations by mapping each accessor an advice may call on its
 * arguments to the optimization bit it implies. Initialize resolves MethodExecutionArgs, Arguments
 * and AdviceArgs and registers sixteen accessor-to-bit entries in MethodExecutionLookups. It then
 * gives the optimization attribute constructor and the enum's serialization type to the base
 * analyzer. The static flag set is passed to the base constructor and also used by the static
 * GetOptimizations, so analysis and lookup share one configuration.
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

    internal sealed class MethodExecutionAdviceAnalyzer : AdviceAnalyzer
    {
        #region Fields

        /// <summary>
        /// The lookup mask is the union of the fourteen distinct bits registered in Initialize,
        /// read and write bits alike. The member-variable value combines two bits,
        /// DeclarationIdentifierVariable and InstanceVariable, where the other analyzers use one.
        /// </summary>
        static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags(
                      /* Lookup methods taken into account*/ (long)(MethodExecutionAdviceOptimizations.LookupException | MethodExecutionAdviceOptimizations.LookupReturnValue | MethodExecutionAdviceOptimizations.WriteReturnValue | MethodExecutionAdviceOptimizations.LookupYieldValue | MethodExecutionAdviceOptimizations.WriteYieldValue | MethodExecutionAdviceOptimizations.LookupInstance | MethodExecutionAdviceOptimizations.LookupDeclarationIdentifier | MethodExecutionAdviceOptimizations.WriteInstance | MethodExecutionAdviceOptimizations.WriteFlowBehavior | MethodExecutionAdviceOptimizations.LookupMethod | MethodExecutionAdviceOptimizations.LookupMethodExecutionTag | MethodExecutionAdviceOptimizations.WriteMethodExecutionTag | MethodExecutionAdviceOptimizations.LookupArguments | MethodExecutionAdviceOptimizations.WriteArgument),
                      /* Method success exists */ (long)MethodExecutionAdviceOptimizations.MethodSuccessExists,
                      /* AllAspects */ (long)MethodExecutionAdviceOptimizations.All,
                      /* MemberVariableFlag */ (long)(MethodExecutionAdviceOptimizations.DeclarationIdentifierVariable | MethodExecutionAdviceOptimizations.InstanceVariable ),
                      /* Optimization attribute */ typeof(MethodExecutionAdviceOptimizationAttribute));       
        #endregion

        public MethodExecutionAdviceAnalyzer() : base( flags )
        {
        }

        public override void Initialize(ModuleDeclaration module)
        {
            // The three types come from the module cache. Each accessor below is looked up on the
            // type that declares it: Instance and DeclarationIdentifier on AdviceArgs, argument
            // writes on Arguments.
            INamedType methodExecutionArgsType = (INamedType) module.Cache.GetType( typeof(MethodExecutionArgs) );
            INamedType argumentsType = (INamedType) module.Cache.GetType( typeof(Arguments) );
            INamedType adviceArgsType = (INamedType) module.Cache.GetType( typeof(AdviceArgs) );
            // Getters map to Lookup bits and setters to Write bits, so reading ReturnValue and
            // assigning it are recorded as separate bits.
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "get_Exception" ), (long)MethodExecutionAdviceOptimizations.LookupException);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "get_ReturnValue" ), (long)MethodExecutionAdviceOptimizations.LookupReturnValue);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "set_ReturnValue" ), (long)MethodExecutionAdviceOptimizations.WriteReturnValue);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "get_YieldValue" ), (long)MethodExecutionAdviceOptimizations.LookupYieldValue);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "set_YieldValue" ), (long)MethodExecutionAdviceOptimizations.WriteYieldValue);
            this.MethodExecutionLookups.Add(module.FindMethod(adviceArgsType, "get_Instance" ), (long)MethodExecutionAdviceOptimizations.LookupInstance);
            this.MethodExecutionLookups.Add(module.FindMethod(adviceArgsType, "get_DeclarationIdentifier" ), (long)MethodExecutionAdviceOptimizations.LookupDeclarationIdentifier);
            this.MethodExecutionLookups.Add(module.FindMethod(adviceArgsType, "set_Instance" ), (long)MethodExecutionAdviceOptimizations.WriteInstance);
            // Only the FlowBehavior setter is registered, so reading the flow behavior sets no
            // bit.
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "set_FlowBehavior" ), (long)MethodExecutionAdviceOptimizations.WriteFlowBehavior);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "get_Method" ), (long)MethodExecutionAdviceOptimizations.LookupMethod);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "get_MethodExecutionTag" ), (long)MethodExecutionAdviceOptimizations.LookupMethodExecutionTag);
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "set_MethodExecutionTag" ), (long)MethodExecutionAdviceOptimizations.WriteMethodExecutionTag);
            // Reading the Arguments property sets LookupArguments, while the three entries after
            // it cover changing argument values.
            this.MethodExecutionLookups.Add(module.FindMethod(methodExecutionArgsType, "get_Arguments" ), (long)MethodExecutionAdviceOptimizations.LookupArguments);
            // SetArgument, CopyFrom and the indexer setter all map to WriteArgument, so calling
            // any one of them, or all three, yields the same single bit.
            this.MethodExecutionLookups.Add(module.FindMethod(argumentsType, "SetArgument" ), (long)MethodExecutionAdviceOptimizations.WriteArgument);
            this.MethodExecutionLookups.Add(module.FindMethod(argumentsType, "CopyFrom" ), (long)MethodExecutionAdviceOptimizations.WriteArgument);
            this.MethodExecutionLookups.Add(module.FindMethod(argumentsType, "set_Item" ), (long)MethodExecutionAdviceOptimizations.WriteArgument);

            INamedType optimizationAttributeType = (INamedType)module.Cache.GetType(typeof(MethodExecutionAdviceOptimizationAttribute));
            IMethod constructor = module.FindMethod(optimizationAttributeType, ".ctor");

            SerializationType enumType = SerializationType.GetSerializationType(module.FindType(typeof(MethodExecutionAdviceOptimizations)));

            this.Initialize(module, constructor, enumType);
        }

        public static PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations GetOptimizations(AspectWeaver aspectWeaver, MethodDefDeclaration method)
        {
            // A null result from the flag set falls back to default, the zero value of
            // MethodExecutionAdviceOptimizations.
            return (PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations?)flags.GetOptimizations( aspectWeaver, method, true ) ?? default( PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations );
        }


    }
}
