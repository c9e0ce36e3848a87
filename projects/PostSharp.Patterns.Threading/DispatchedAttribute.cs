using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Makes a method run on the thread of the object's dispatcher (the UI thread for a UI object). The weaver applies the behaviour to the
    /// marked code; unwoven code gets nothing from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, Inherited = true )]
    public sealed class DispatchedAttribute : MulticastAttribute
    {
        /// <summary>
        /// Whether the caller goes on without waiting for the method to run on the dispatcher.
        /// </summary>
        public bool IsAsync { get; set; }
    }
}
