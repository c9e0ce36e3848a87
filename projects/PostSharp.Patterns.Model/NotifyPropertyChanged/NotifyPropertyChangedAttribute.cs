using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Makes a class raise <c>PropertyChanged</c> when one of its properties changes, directly or through the fields
    /// and properties it depends on. The weaver implements it on the marked class (with
    /// <see cref="NotifyPropertyChangedServices"/>); unwoven code gets nothing from this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public sealed class NotifyPropertyChangedAttribute : MulticastAttribute
    {
        /// <summary>
        /// Whether a property whose value did not change raises no event.
        /// </summary>
        public bool PreventFalsePositives { get; set; }
    }
}
