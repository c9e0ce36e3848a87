/*
 * Marks methods or classes with a step-over behavior value and declares, through RequirePostSharp,
 * a requirement on the DebuggerAspectMethodEnhancer component. The attribute is strictly inherited
 * and hidden from the aspect browser.
 */
using System;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;
using PostSharp.Aspects.Dependencies;

namespace PostSharp.Aspects.Internals
{
    [RequirePostSharp(null, "DebuggerAspectMethodEnhancer")]
    [MulticastAttributeUsage(MulticastTargets.Method | MulticastTargets.Class, HideFromAspectBrowser = true, Inheritance = MulticastInheritance.Strict)]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    [Internal]
    public sealed class RequiresDebuggerAspectMethodAttribute : MulticastAttribute
    {
        public RequiresDebuggerAspectMethodAttribute(DebuggerStepOverAspectBehavior kind)
        {
            this.Kind = kind;
        }

        /// <summary>
        /// Only the constructor sets this, and the private setter keeps it fixed afterwards.
        /// </summary>
        public DebuggerStepOverAspectBehavior Kind { get; private set; }
    }
}
