using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// On a parameter of a method-boundary advice: a value that the grouped advices of one target share (the entry
    /// advice writes it, the yield, resume and exit advices read and update it), kept as <see cref="Scope"/> says.
    /// </summary>
    public sealed class StateAttribute : AdviceParameterAttribute
    {
        public StateAttribute( StateScope scope )
        {
            this.Scope = scope;
        }

        public StateScope Scope { get; }

        /// <summary>
        /// Gets or sets the name of the shared value (by default the name of the parameter): parameters of the same
        /// name share one value.
        /// </summary>
        public string SlotName { get; set; }
    }

    /// <summary>
    /// How long the value of a <see cref="StateAttribute"/> parameter lives.
    /// </summary>
    public enum StateScope
    {
        /// <summary>One value for each execution of the target method, kept across its awaits and yields.</summary>
        Method
    }
}
