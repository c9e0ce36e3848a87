using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Custom attribute that flags a method, field or property as explicitly synchronized.
    /// This attribute can be applied only to classes marked with the <see cref="ThreadSafeAttribute"/> 
    /// or <see cref="UIThreadAttribute"/>.
    /// </summary>
    [AttributeUsage(
      AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field )]  
    [PostSharp.Extensibility.MulticastAttributeUsage( PostSharp.Extensibility.MulticastTargets.Class | PostSharp.Extensibility.MulticastTargets.Field | PostSharp.Extensibility.MulticastTargets.Method | PostSharp.Extensibility.MulticastTargets.Property, AllowMultiple = false )]
    public sealed class ExplicitlySynchronizedAttribute : PostSharp.Extensibility.MulticastAttribute
    {
        /// <summary>
        /// Initializes a new <see cref="ExplicitlySynchronizedAttribute"/>.
        /// </summary>
        public ExplicitlySynchronizedAttribute()
          : this( false )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="ExplicitlySynchronizedAttribute"/>.
        /// </summary>
        /// <param name="appliesToMethodOnly">Indicates that the attribute applies only to the code of the method,
        /// not to the object.</param>
        public ExplicitlySynchronizedAttribute( bool appliesToMethodOnly )
        {
            // The setter is private, so this flag can only be given as a constructor argument, not
            // as a named property where the attribute is applied. The parameterless form leaves it
            // false, which covers the object as well as the method code.
            this.AppliesToMethodOnly = appliesToMethodOnly;
        }

        /// <summary>
        /// Indicates that the attribute applies only to the code of the method,
        /// not to the object.
        /// </summary>
        public bool AppliesToMethodOnly { get; private set; }
    }
}
