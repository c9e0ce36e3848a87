/*
 * Filters are equal when the base parts match and both hold the same set of strings, and the hash
 * code is built to agree with that equality.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// Base for filters that compare the current source symbol with a string.
    /// </summary>
    [Immutable]
    public  abstract partial class StringFilterBase : CachableQuickActionFilter
    {
        [Child]
        protected AdvisableHashSet<string> strings { get; private set; }

        public override bool Equals(IQuickActionFilter other)
        {
            if (!base.Equals(other))
                return false;

            var obj = other as StringFilterBase;
            if (obj == null)
                return false;

            // SetEquals ignores element order, so {"a","b"} equals {"b","a"}.
            return this.strings.SetEquals(obj.strings);
        }

        protected override int CalculateHashCode()
        {
            int hashCode = 17;
            hashCode = hashCode*23 + base.CalculateHashCode();

            foreach (var s in this.strings)
            {
                // Summing the element hashes gives the same result in any iteration order,
                // matching SetEquals in Equals.
                hashCode += s.GetHashCode();
            }

            return hashCode;
        }
    }
}
