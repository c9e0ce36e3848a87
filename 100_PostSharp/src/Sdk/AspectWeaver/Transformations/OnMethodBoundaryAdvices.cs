/*
 * Holds the six boundary advice slots, OnEntry through OnResume, as AdviceInstance values that
 * stay inactive unless assigned, and tells whether an optimization flag is missing from any active
 * one.
 */
using System.Runtime.CompilerServices;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Collections;
using PostSharp.Implementation.DependencyAnalysis;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.DependencyAnalysis;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.ApiHelpers;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal struct OnMethodBoundaryAdvices
    {
        public readonly AdviceGroup AdviceGroup;
        public AdviceInstance OnEntry;
        public AdviceInstance OnSuccess;
        public AdviceInstance OnException;
        public AdviceInstance OnExit;
        public AdviceInstance OnYield;
        public AdviceInstance OnResume;

        public OnMethodBoundaryAdvices( AdviceGroup adviceGroup )
        {
            this.AdviceGroup = adviceGroup;
        }

        /// <summary>
        /// Inactive advices report -1 and leave every bit set. For a single flag the result is true
        /// when some active advice lacks it: OnEntry 0b101, OnExit 0b001, others inactive, flag
        /// 0b100 gives 0, so true. With no active advice, any nonzero flag gives false.
        /// </summary>
        public bool AnyLacksOptimization( MethodExecutionAdviceOptimizations optimization )
        {
            return ( this.OnEntry.LegacyParameterOptimizations
                     & this.OnSuccess.LegacyParameterOptimizations
                     & this.OnException.LegacyParameterOptimizations
                     & this.OnExit.LegacyParameterOptimizations
                     & this.OnYield.LegacyParameterOptimizations
                     & this.OnResume.LegacyParameterOptimizations
                     & (long) optimization )
                   == 0;
        }
    }
}
