using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Says, on a class derived from <see cref="MulticastAttribute"/>, to which elements it may be applied and how.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class MulticastAttributeUsageAttribute : Attribute
    {
        public MulticastAttributeUsageAttribute()
            : this( MulticastTargets.All )
        {
        }

        public MulticastAttributeUsageAttribute( MulticastTargets validOn )
        {
            this.ValidOn = validOn;
            this.AllowExternalAssemblies = true;
        }

        public MulticastTargets ValidOn { get; }

        public bool AllowMultiple { get; set; }

        public bool AllowExternalAssemblies { get; set; }

        public MulticastInheritance Inheritance { get; set; }

        public MulticastAttributes TargetTypeAttributes { get; set; }

        public MulticastAttributes TargetMemberAttributes { get; set; }

        /// <summary>
        /// Gets or sets whether the attribute stays in the metadata of the elements it is applied to.
        /// </summary>
        public bool PersistMetaData { get; set; }

        public bool HideFromAspectBrowser { get; set; }
    }
}
