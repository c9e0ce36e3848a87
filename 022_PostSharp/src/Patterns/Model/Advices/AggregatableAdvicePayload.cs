/*
 * Groups the relationship, the aggregatable implementation and that implementation's state carried
 * with an aggregatable advice.
 */
namespace PostSharp.Patterns.Model.Advices
{
    internal struct AggregatableAdvicePayload
    {
        public RelationshipInfo RelationshipInfo;
        public IAggregatableImpl AggregatableImpl;
        public object AggregatableImplementorState;
    }
}
