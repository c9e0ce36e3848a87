using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Payloads of the aggregatable aspect. To be used for aspects which depends on aggregatable advice whethe by including the advice interface into 
    /// theirs dependencies, or by using the payload directly.
    /// </summary>
    internal struct AggregatableAdvicePayload
    {
        /// <summary>
        /// Relationship information.
        /// </summary>
        public RelationshipInfo RelationshipInfo;

        /// <summary>
        /// Object specific implementation of the aggregatable aspect.
        /// </summary>
        public IAggregatableImpl AggregatableImpl;

        /// <summary>
        /// State of the imlementation object.
        /// </summary>
        public object AggregatableImplementorState;
    }
}
