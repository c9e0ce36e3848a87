using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Says that the element carries inherited aspects or multicast attributes; the weaver gives the identifiers of
    /// the inherited attribute instances.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class HasInheritedAttribute : Attribute
    {
        public HasInheritedAttribute()
        {
        }

        public HasInheritedAttribute( long[] ids )
        {
            this.Ids = ids;
        }

        public long[] Ids { get; }
    }
}
