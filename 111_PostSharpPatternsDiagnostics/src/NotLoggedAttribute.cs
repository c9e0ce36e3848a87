using System;

namespace PostSharp.Patterns.Diagnostics {
    /// <summary>
    /// Custom-attribute that can be applied to a method parameter or return value and indicates that
    /// an aspect (such as <c>[Log]</c>) should not show the value of this parameter or return value.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter | AttributeTargets.ReturnValue )]
    public sealed class NotLoggedAttribute : Attribute {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotLoggedAttribute"/> attribute.
        /// </summary>
        public NotLoggedAttribute() { }
    }
}
