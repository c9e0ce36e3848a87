/*
 * Carries a relationship, an aggregatable implementation and that implementation's state together
 * as one value.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.Patterns.Model
{
    internal struct AggregatableAdvicePayload
    {
        public RelationshipInfo RelationshipInfo;
        public IAggregatableImpl AggregatableImpl;
        public object AggregatableImplementorState;
    }
}
