/*
 * Derives event-interception advice optimizations from the argument members an advice uses.
 * Initialize maps the Event getter of EventInterceptionArgs and the DeclarationIdentifier getter
 * of AdviceArgs to their lookup bits. It then passes the optimization attribute constructor and
 * the enum's serialization type to the base analyzer. GetOptimizations reads the flags back for a
 * method through the same static flag set that the constructor hands to the base class.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    // This class seems misplaced because it doesn't analyze the weaver but to simplify the project structure and facilitate the ASAP
    // deployment of the performance improvement, we put the code here.

    internal class EventInterceptionAdviceAnalyzer : AdviceAnalyzer
    {
        
        /// <summary>
        /// The lookup mask is the union of exactly the two bits registered in Initialize,
        /// LookupEvent and LookupDeclarationIdentifier; DeclarationIdentifierVariable is the
        /// member-variable bit.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags(
                  /* Lookup methods taken into account*/ (long)(EventInterceptionAdviceOptimizations.LookupEvent | EventInterceptionAdviceOptimizations.LookupDeclarationIdentifier),
                  /* MethodSuccessExists */ (long) EventInterceptionAdviceOptimizations.MethodSuccessExists,
                  /* AllAspects */ (long)EventInterceptionAdviceOptimizations.All,
                  /* MemberVariableFlag */ (long)(EventInterceptionAdviceOptimizations.DeclarationIdentifierVariable ),
                  /* Optimization attribute */ typeof(EventInterceptionAdviceOptimizationAttribute));  

        public EventInterceptionAdviceAnalyzer() : base( flags )
        {
        }
        public override void Initialize(ModuleDeclaration module)
        {
            INamedType eventArgsType = (INamedType) module.Cache.GetType( typeof(EventInterceptionArgs) );
            INamedType adviceArgsType = (INamedType) module.Cache.GetType( typeof(AdviceArgs) );
            // Each entry pairs an accessor with the bit it stands for; DeclarationIdentifier is
            // looked up on AdviceArgs rather than on EventInterceptionArgs, so two type handles
            // are needed.
            this.MethodExecutionLookups.Add(module.FindMethod(eventArgsType, "get_Event"), (long)EventInterceptionAdviceOptimizations.LookupEvent);
            this.MethodExecutionLookups.Add(module.FindMethod(adviceArgsType, "get_DeclarationIdentifier"), (long)EventInterceptionAdviceOptimizations.LookupDeclarationIdentifier);

            INamedType optimizationAttributeType = (INamedType)module.Cache.GetType(typeof(EventInterceptionAdviceOptimizationAttribute));
            IMethod constructor = module.FindMethod(optimizationAttributeType, ".ctor");

            SerializationType enumType = SerializationType.GetSerializationType(module.FindType(typeof(EventInterceptionAdviceOptimizations)));

            this.Initialize(module, constructor, enumType);
        }

    
        public static PostSharp.Aspects.Internals.EventInterceptionAdviceOptimizations GetOptimizations(AspectWeaver aspectWeaver, MethodDefDeclaration method)
        {
            // The nullable cast lets a null result from the flag set fall back to default, the
            // enum's zero value.
            return (PostSharp.Aspects.Internals.EventInterceptionAdviceOptimizations?)flags.GetOptimizations( aspectWeaver, method, true ) ?? default( PostSharp.Aspects.Internals.EventInterceptionAdviceOptimizations );
        }

    }
}
