/*
 * Read-only pairing of an advice with join point kinds; AdviceComparer sorts these pairs by the
 * advice's priority.
 */
namespace PostSharp.Sdk.CodeWeaver
{
    internal struct AdviceJoinPointKindsPair
    {
        public AdviceJoinPointKindsPair(IAdvice advice, JoinPointKinds kinds)
        {
            this.Advice = advice;
            this.Kinds = kinds;
        }

        public IAdvice Advice
        {
            get;
        }

        public JoinPointKinds Kinds
        {
            get;
        }
    }
}
