/*
 * Groups the interception advices for a method, a synchronous OnInvoke and an asynchronous
 * OnInvokeAsync, with their AdviceGroup; the advice fields are mutable and start as default
 * AdviceInstance values.
 */
using System;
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
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using Type = System.Type;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal struct MethodInterceptionAdvices
    {
        public readonly AdviceGroup AdviceGroup;
        public AdviceInstance OnInvoke;
        public AdviceInstance OnInvokeAsync;
        
        /// <summary>
        /// Sets only the group; both advices stay inactive, with IsActive false, until assigned.
        /// </summary>
        public MethodInterceptionAdvices( AdviceGroup adviceGroup )
        {
            this.AdviceGroup = adviceGroup;
        }
    }
}
