using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Says that the assembly that uses the element carrying this attribute must be processed by the weaver with a
    /// given plug-in and task.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface |
                     AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event |
                     AttributeTargets.Field, AllowMultiple = true, Inherited = true )]
    public sealed class RequirePostSharpAttribute : Attribute
    {
        /// <param name="plugIn">Name of the plug-in, or <c>null</c> for the weaver's own tasks.</param>
        /// <param name="part">Name of the task (part) of the plug-in, or <c>null</c>.</param>
        public RequirePostSharpAttribute( string plugIn, string part )
        {
            this.PlugIn = plugIn;
            this.Part = part;
        }

        public string PlugIn { get; }

        public string Part { get; }
    }
}
