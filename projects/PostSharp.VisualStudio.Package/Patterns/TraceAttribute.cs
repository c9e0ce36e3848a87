using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The tracing aspect of the diagnostics library as the document table's source uses it, in no part:
    /// <c>[Trace( AttributeExclusion = true )]</c> takes a method out of a tracing multicast. Nothing multicasts it on
    /// this extension, and the weaver does not run on it: the attribute carries the exclusion and nothing else.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true )]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor, AllowMultiple = true )]
    public sealed class TraceAttribute : MulticastAttribute
    {
        /// <summary>
        /// Gets or sets whether the attribute excludes its targets from the tracing aspect.
        /// </summary>
        public bool AttributeExclusion
        {
            get => this.AttributeExclude;
            set => this.AttributeExclude = value;
        }
    }
}
