using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Policy of the <see cref="ThreadUnsafeAttribute"/> custom attribute.
    /// </summary>
    [Obsolete( "Use [ThreadUnsafe] or [ThreadAffine]." )]
    public enum ThreadUnsafePolicy
    {
        /// <summary>
        /// The field, method or property is unsafe when instance in the declaring type is accessed.
        /// </summary>
        Instance,

        /// <summary>
        /// The field, method or property is unsafe when the declaring type is accessed.
        /// This policy has been deprecated. You can translate a <c>Static</c> policy to 
        /// a <see cref="ThreadAffine"/> policy adding <c>AffineAll=true</c> argument.
        /// </summary>
        [Obsolete( "This policy has been deprecated." )]
        Static,

        /// <summary>
        /// The field, method or property cannot acquire write locks of objects belonging to a part of the object model
        /// that don't belong to the local part of the object model, as defined by
        /// <see cref="IAggregatable.ParentRelationship"/>.
        /// </summary>
        ThreadAffine
    }
}
