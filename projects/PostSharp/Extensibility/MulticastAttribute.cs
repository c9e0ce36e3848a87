using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Custom attribute that the weaver applies ("multicasts") to the elements its properties select.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    [Serializable]
    public abstract class MulticastAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the kinds of elements to which the attribute is applied.
        /// </summary>
        public MulticastTargets AttributeTargetElements { get; set; }

        /// <summary>
        /// Gets or sets the wildcard (<c>*</c>, <c>?</c>) or <c>regex:</c> expression that selects the target types.
        /// </summary>
        public string AttributeTargetTypes { get; set; }

        public MulticastAttributes AttributeTargetTypeAttributes { get; set; }

        /// <summary>
        /// Gets or sets the wildcard or <c>regex:</c> expression that selects the target members.
        /// </summary>
        public string AttributeTargetMembers { get; set; }

        public MulticastAttributes AttributeTargetMemberAttributes { get; set; }

        /// <summary>
        /// Gets or sets whether this instance removes the instances of the same type that it selects instead of
        /// adding one.
        /// </summary>
        public bool AttributeExclude { get; set; }

        /// <summary>
        /// Gets or sets the order in which the instances of the attribute are processed.
        /// </summary>
        public int AttributePriority { get; set; }

        /// <summary>
        /// Gets or sets the identifier that the compiler gave to this instance of the attribute.
        /// </summary>
        public long AttributeId { get; set; }
    }
}
