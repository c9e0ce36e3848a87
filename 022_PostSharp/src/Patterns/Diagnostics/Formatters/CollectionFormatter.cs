/*
 * Formats a sequence as "[ a, b, c ]", writing at most five items and then counting the rest:
 * seven items give "[ a, b, c, d, e, and 2 more ]". An empty sequence gives "[]" and null gives
 * "null". Items use the role's repository formatter, and an item that is the collection itself
 * prints "self". An exception during enumeration or formatting is written as its type name before
 * the closing bracket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter of collections. For a given type <typeparamref name="T"/> the collection elements are formatted
    /// by formatters defined by <typeparamref name="TKind"/> and the current context configuration.
    /// </summary>
    /// <typeparam name="TKind">Formatter kind.</typeparam>
    /// <typeparam name="T">Type of collection items</typeparam>
    public class CollectionFormatter<TKind, T> : Formatter<IEnumerable<T>> where TKind : FormattingRole, new()
    {
        public override void Write(UnsafeStringBuilder stringBuilder, IEnumerable<T> value)
        {
            if (value == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
                return;
            }

            const int maxItemCount = 5;

            // Resolved once per call and reused for every item.
            IFormatter<T> itemFormatter = FormatterRepository<TKind>.Get<T>();

            bool first = true;
            bool tryNext = true;
            // Counts down for each written item. After reaching zero it counts up for each skipped
            // item, so at the end it holds the number of items not shown.
            int remainingItemCount = maxItemCount;


            try
            {
                foreach (var item in value)
                {
                    if (tryNext)
                    {
                        if (first)
                        {
                            stringBuilder.Append('[');
                            stringBuilder.Append(' ');
                            first = false;
                        }
                        else
                        {
                            stringBuilder.Append(',');
                            stringBuilder.Append(' ');
                        }

                        if (ReferenceEquals(item, value))
                        {
                            stringBuilder.Append("self");
                        }
                        else
                        {
                            itemFormatter.Write(stringBuilder, item);
                        }

                        // Post-decrement: the fifth written item sees 1 and stops further writing,
                        // but enumeration continues in order to count the remainder.
                        if (remainingItemCount-- == 1)
                        {
                            // Stop enumerating.
                            tryNext = false;
                        }
                    }
                    else
                    {
                        remainingItemCount++;
                    }
                }
            }
            catch (Exception e)
            {
                // There are three shapes. A failure before any item gives "[ Type ]", a failure
                // after skipped items gives "..., ..., Type ]", and otherwise the type follows as
                // another item.
                if (first)
                {
                    // Must show an opening bracket, otherwise the result would be '1, ..., ['.
                    stringBuilder.Append('[');
                    stringBuilder.Append(' ');
                    first = false;
                }
                else if (!tryNext && remainingItemCount > 0)
                {
                    stringBuilder.Append(", ..., ");
                }
                else
                {
                    stringBuilder.Append(',');
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append(e.GetType().ToString());
                stringBuilder.Append(' ');
                stringBuilder.Append(']');
                return;
            }

            // From here, we do not need to check for exceptions, this has already been done at previous step.
            if (first)
            {
                stringBuilder.Append('[');
                stringBuilder.Append(']');
                return;
            }

            // With exactly five items the count is zero, so the list closes normally.
            if (!tryNext && remainingItemCount > 0)
            {
                stringBuilder.Append(", and ");
                FormatterRepository<TKind>.Get<int>().Write(stringBuilder, remainingItemCount);
                stringBuilder.Append(" more ]");
            }
            else
            {

                stringBuilder.Append(' ');
                stringBuilder.Append(']');
            }
        }
    }
}
