/*
 * Builds strings from a template, an ordinal and an optional suffix, and caches each result so
 * repeated requests return the same string instance. GetTemplatedOrdinalString first decides, once
 * per template, whether the template contains a {0} or {1} placeholder; templates without one are
 * returned unchanged. Templates are formatted with the invariant culture and cached under the
 * template, ordinal and suffix together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Ensures that every string is created only once in the process, even
    /// if the strings are parameterized.
    /// </summary>
    internal class StringFactory
    {
        /// <summary>
        /// Remembers for each template whether it holds a placeholder, so the Contains scan runs
        /// once per distinct template.
        /// </summary>
        private readonly Dictionary<CommonString, bool> templatedStrings =
            new Dictionary<CommonString, bool>(CommonString.Comparer);

        /// <summary>
        /// Formatted results keyed by template, ordinal and suffix.
        /// </summary>
        private readonly Dictionary<BoundTemplatedOrdinalString, string> templatedOrdinalStrings =
            new Dictionary<BoundTemplatedOrdinalString, string>(BoundTemplatedOrdinalString.Comparer);

        internal string GetTemplatedOrdinalString(CommonString stringTemplate, int ordinal, string suffix = null)
        {
            bool isTemplate;
            if (!this.templatedStrings.TryGetValue(stringTemplate, out isTemplate))
            {
                // The test result is stored on the first request for a template and reused
                // afterwards.
                this.templatedStrings[stringTemplate] = isTemplate = IsOrdinalStringTemplate(stringTemplate.Value);
            }

            if (isTemplate)
            {
                BoundTemplatedOrdinalString boundTemplate = new BoundTemplatedOrdinalString(stringTemplate, ordinal, suffix);
                string boundString;
                if (!this.templatedOrdinalStrings.TryGetValue(boundTemplate, out boundString))
                {
                    // The ordinal fills {0} and the suffix fills {1}: "{0}{1}" with 3 and "_x"
                    // gives "3_x", and "arg{0}" with 2 gives "arg2". A placeholder index above 1
                    // makes string.Format throw FormatException.
                    this.templatedOrdinalStrings[boundTemplate] = boundString = string.Format(CultureInfo.InvariantCulture, stringTemplate.Value, ordinal, suffix);
                }

                return boundString;
            }
            else
            {
                // Without a placeholder the ordinal and suffix are ignored and the template text
                // is returned as is.
                return stringTemplate.Value;
            }

        }

        private static bool IsOrdinalStringTemplate( string variableName)
        {
            // Only the exact tokens count: "v{0:D2}" contains neither "{0}" nor "{1}" and is
            // therefore returned unformatted.
            return variableName.Contains("{0}") || variableName.Contains("{1}");
        }

        private struct BoundTemplatedOrdinalString : IEquatable<BoundTemplatedOrdinalString>
        {
            public static readonly IEqualityComparer<BoundTemplatedOrdinalString> Comparer = new LocalComparer();
            private readonly CommonString template;
            private readonly int ordinal;
            private readonly string suffix;

            public BoundTemplatedOrdinalString(CommonString template, int ordinal, string suffix)
            {
                this.template = template;
                this.ordinal = ordinal;
                this.suffix = suffix;
            }

            public bool Equals(BoundTemplatedOrdinalString other)
            {
                // Template equality is by interned reference; suffixes compare by value, and null
                // equals only null.
                return this.template.Equals(other.template) && this.ordinal == other.ordinal &&
                       this.suffix == other.suffix;
            }

            public override bool Equals(object obj)
            {
                return obj is BoundTemplatedOrdinalString && this.Equals((BoundTemplatedOrdinalString) obj);
            }

            public override int GetHashCode()
            {
                // The suffix is left out of the hash, so keys differing only by suffix share a
                // hash and are told apart by Equals.
                return this.template.GetHashCode() ^ this.ordinal.GetHashCode();
            }

            private class LocalComparer : IEqualityComparer<BoundTemplatedOrdinalString>
            {
                public bool Equals(BoundTemplatedOrdinalString x, BoundTemplatedOrdinalString y)
                {
                    return x.Equals(y);
                }

                public int GetHashCode(BoundTemplatedOrdinalString obj)
                {
                    return obj.GetHashCode();
                }
            }
        }
    }
}
