/*
 * Sets up the analyzer for method interception advices. A static flags object combines several
 * optimization values with the optimization attribute type and is shared by the constructor and by
 * GetOptimizations. Initialize resolves framework members in the current module and registers two
 * getters with optimization values. It then passes the attribute constructor and the serialized
 * enum type to the base Initialize. GetOptimizations reads the result for one method through the
 * same flags object.
 */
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
        /// <summary>
        /// Each value is widened from the optimizations enum to long, because the flags constructor
        /// takes raw numbers; the attribute type ties the flags to that attribute.
        /// </summary>
        private static readonly AdviceAnalyzerFlags flags = new AdviceAnalyzerFlags(
            (long)(Aspects.Internals.MethodInterceptionAdviceOptimizations.LoadOriginalArguments | Aspects.Internals.MethodInterceptionAdviceOptimizations.LoadOriginalMethod),
            (long)Aspects.Internals.MethodInterceptionAdviceOptimizations.IgnoreEventArgs,
            (long)Aspects.Internals.MethodInterceptionAdviceOptimizations.All,
            (long)Aspects.Internals.MethodInterceptionAdviceOptimizations.NonOverridden,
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

            // Each getter is registered with one optimization value; the lookups are keyed by
            // method, so both getters must resolve in the module first.
            this.MethodExecutionLookups.Add(
                (IMethod)module.FindMethod(methodInterceptionArgsType, "get_Method"),
                (long)Aspects.Internals.MethodInterceptionAdviceOptimizations.LoadOriginalArguments);
            this.MethodExecutionLookups.Add(
                (IMethod)module.FindMethod(adviceArgs, "get_DeclarationIdentifier"),
                (long)Aspects.Internals.MethodInterceptionAdviceOptimizations.LoadOriginalMethod);

            // Constructor of custom attribute .
            INamedType attributeType = (INamedType)module.Cache.GetType(
                typeof(Aspects.Internals.MethodInterceptionAdviceOptimizationAttribute));

            // The attribute constructor and the enum's serialization type go together to the base
            // Initialize below, so both are resolved here first.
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
            // A missing value becomes 0 through GetValueOrDefault, so a method with no recorded
            // flags yields the enum value 0; the long is narrowed to int before the enum cast.
            return
                (Aspects.Internals.MethodInterceptionAdviceOptimizations)
                (int)flags.GetOptimizations(aspectWeaver, method, true).GetValueOrDefault();
        }
    }
}
