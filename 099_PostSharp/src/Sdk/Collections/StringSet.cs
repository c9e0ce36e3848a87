using System;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// A set of strings, implemented as a dictionary where the keys are strings.
    /// </summary>
    public class StringSet : Set<string>
    {
        /// <summary>
        /// Initializes a new <see cref="StringSet"/> with a given initial capacity.
        /// </summary>
        /// <param name="capacity">Initial capacity.</param>
        public StringSet(int capacity)
            : base(capacity)
        {


        }

        /// <summary>
        /// Initializes a new <see cref="StringSet"/> using a given instance of <see cref="StringComparer"/>.
        /// </summary>
        /// <param name="stringComparer">Instance of <see cref="StringComparer"/> used to compare string values.</param>
        public StringSet(StringComparer stringComparer)
            : base(4, stringComparer)
        {

        }


        /// <summary>
        /// Initializes a new <see cref="StringSet"/>.
        /// </summary>
        public StringSet()
        {


        }

    }

}
