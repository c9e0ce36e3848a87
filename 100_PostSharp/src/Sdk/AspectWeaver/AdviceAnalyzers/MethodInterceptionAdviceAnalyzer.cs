using PostSharp.Aspects.Advices;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.CodeModel;
using System;

#pragma warning disable SA1649

namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
#pragma warning restore SA1649
    internal class MethodInterceptionAdviceAnalyzer : AdviceAnalyzer
    {
        private static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags(
            AdviceAnalyzerFlags.AspectBase.FromAspect,
            AdviceAnalyzerFlags.ContextType.MethodExecutionArgsType,   
#pragma warning disable CS0618 // Access to obsolete members should be avoided
            AdviceAnalyzerFlags.SourceOfBooleanOverride.Property | AdviceAnalyzerFlags.SourceOfBooleanOverride.Attribute,   
#pragma warning restore CS0618 // Access to obsolete members should be avoided
            AdviceAnalyzerFlags.SourceOfBooleanOverride.Attribute,
            typeof(Aspects.Internals.MethodInterceptionAdviceOptimizationAttribute));   

        public MethodInterceptionAdviceAnalyzer()
            : base(flags)
        {
        }

        /// <summary>
        /// Initializes the <see cref="AdviceAnalyzer"/>, by providing access to framework elements.
        /// </summary>
        /// <param name="module">Current module.</param>
        public override void Initialize(ModuleDeclaration module)
        {
            INamedType methodInterceptionArgsType = (INamedType)module.Cache.GetType(
                typeof(Aspects.MethodInterceptionArgs));
            INamedType adviceArgs = (INamedType)module.Cache.GetType(
                typeof(Aspects.AdviceArgs));

            this.MethodExecutionLookups.Add(
                (IMethod)module.FindMethod(methodInterceptionArgsType, "get_Method"),
                MethodExecutionLookup.Method);
            this.MethodExecutionLookups.Add(
                (IMethod)module.FindMethod(adviceArgs, "get_DeclarationIdentifier"),
                MethodExecutionLookup.ContextDeclarationIdentifier);

            // Constructor of custom attribute .
            INamedType attributeType = (INamedType)module.Cache.GetType(
                typeof(Aspects.Internals.MethodInterceptionAdviceOptimizationAttribute));

            IMethod attributeConstructor = module.FindMethod(
                attributeType,
                ".ctor");   

            SerializationType enumType =
                SerializationType.GetSerializationType(
                    module.FindType(typeof(Aspects.Internals.MethodInterceptionAdviceOptimizations)));

            this.Initialize(module, attributeConstructor, enumType);
        }

        public static Aspects.Internals.MethodInterceptionAdviceOptimizations GetOptimizations(
            AspectWeaver aspectWeaver,
            MethodDefDeclaration method)
        {
            return
                (Aspects.Internals.MethodInterceptionAdviceOptimizations)
                (int)flags.GetOptimizations(aspectWeaver, method, true).GetValueOrDefault();
        }
    }
}
