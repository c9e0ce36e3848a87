using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Declares that a type is immutable even if its declaration does not show it: on a type, the type itself; on an
    /// assembly, the <see cref="TargetType"/>.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true )]
    public sealed class AssumeImmutableAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new <see cref="AssumeImmutableAttribute"/> on a type.
        /// </summary>
        public AssumeImmutableAttribute()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AssumeImmutableAttribute"/> on an assembly, for a given type.
        /// </summary>
        public AssumeImmutableAttribute( Type targetType )
        {
            this.TargetType = targetType;
        }

        /// <summary>
        /// Gets the type assumed immutable, when the attribute is on an assembly.
        /// </summary>
        public Type TargetType { get; }
    }
}
