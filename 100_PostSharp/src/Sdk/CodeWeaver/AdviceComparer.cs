/*
 * Orders advice pairs by descending advice priority for sorting.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeWeaver
{
    internal sealed class AdviceComparer : IComparer<AdviceJoinPointKindsPair>
    {
        private AdviceComparer() { }

        public static readonly AdviceComparer Instance = new AdviceComparer();


        public int Compare(AdviceJoinPointKindsPair x, AdviceJoinPointKindsPair y)
        {
            // A higher priority on x returns -1, so x sorts first; for example, priorities 5 and 3
            // give -1, and equal priorities give 0.
            if (y.Advice.Priority < x.Advice.Priority)
                return -1;
            if (y.Advice.Priority > x.Advice.Priority)
                return 1;
            return 0;
        }
    }
}
