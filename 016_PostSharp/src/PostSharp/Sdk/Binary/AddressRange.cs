namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Represents an address range in the binary image, used in <see cref="InstructionWriter"/>
    /// implementations to determine short branch sizes.
    /// </summary>
    internal struct AddressRange
    {
        private readonly int lowerBound;
        private readonly int upperBound;

        /// <summary>
        /// Initializes a new <see cref="AddressRange"/>.
        /// </summary>
        /// <param name="lowerBound">Lower bound of the range.</param>
        /// <param name="upperBound">Upper bound of the range.</param>
        public AddressRange(int lowerBound, int upperBound)
        {
            // Bounds are stored complemented so that a default-initialized struct (both fields
            // zero) is recognised as undeterminate; a real bound of -1 complements to zero and is
            // therefore also read as undeterminate.
            this.lowerBound = ~lowerBound;
            this.upperBound = ~upperBound;
        }

        /// <summary>
        /// Gets the lower bound of the range.
        /// </summary>
        public int LowerBound
        {
            get { return ~this.lowerBound; }
        }

        /// <summary>
        /// Gets the upper bound of the range.
        /// </summary>
        public int UpperBound
        {
            get { return ~this.upperBound; }
        }

        /// <summary>
        /// Gets a value indicating whether the size of the range is undeterminate.
        /// </summary>
        public bool IsUndeterminate
        {
            // Only the lower field is tested: zero here means a default struct or a lower bound of
            // -1.
            get { return this.lowerBound == 0; }
        }

        /// <summary>
        /// Adds two ranges, returning an undeterminate range if one of the two is undeterminate.
        /// </summary>
        /// <param name="a">The first range to add.</param>
        /// <param name="b">The second range to add.</param>
        /// <returns>A new range.</returns>
        public static AddressRange operator +(AddressRange a, AddressRange b)
        {
            if (a.IsUndeterminate || b.IsUndeterminate)
                return new AddressRange();

            return new AddressRange(a.LowerBound + b.LowerBound, a.UpperBound + b.UpperBound);
        }

        /// <summary>
        /// Adds a range to an integer, returning an undeterminate range if the range is undeterminate.
        /// </summary>
        /// <param name="a">The set to add.</param>
        /// <param name="b">The integer to add.</param>
        /// <returns>A new range.</returns>
        public static AddressRange operator +(AddressRange a, int b)
        {
            if (a.IsUndeterminate)
                return new AddressRange();

            return new AddressRange(a.LowerBound + b, a.UpperBound + b);
        }

        /// <summary>
        /// Substracts two ranges, returning an undeterminate range if one of the two is undeterminate.
        /// </summary>
        /// <param name="a">The first range to add.</param>
        /// <param name="b">The second range to add.</param>
        /// <returns>A new range.</returns>
        public static AddressRange operator -(AddressRange a, AddressRange b)
        {
            if (a.IsUndeterminate || b.IsUndeterminate)
                return new AddressRange();

            // Range difference pairs opposite bounds to stay conservative, e.g. [10,20] - [3,5]
            // gives [5,17].
            return new AddressRange(a.LowerBound - b.UpperBound, a.UpperBound - b.LowerBound);
        }

        /// <summary>
        /// Substracts an integer from a range, returning an undeterminate range if the range is undeterminate.
        /// </summary>
        /// <param name="a">The set to add.</param>
        /// <param name="b">The integer to add.</param>
        /// <returns>A new range.</returns>
        public static AddressRange operator -(AddressRange a, int b)
        {
            if (a.IsUndeterminate)
                return new AddressRange();

            return new AddressRange(a.LowerBound - b, a.UpperBound - b);
        }

        /// <summary>
        /// Gets a value indicating the distance covered by the current range.
        /// </summary>
        public AddressDistance Distance
        {
            get
            {
                // Near means the whole range fits a signed byte; a range straddling -128 or 127
                // may or may not fit, so it is undeterminate rather than far.
                if (this.IsUndeterminate)
                    return AddressDistance.Undeterminate;
                else if (this.LowerBound >= -128 && this.UpperBound <= 127)
                    return AddressDistance.Near;
                else if (this.LowerBound <= -128 && this.UpperBound >= -128 || this.LowerBound <= 127 && this.UpperBound >= 127)
                    return AddressDistance.Undeterminate;
                else
                    return AddressDistance.Far;
            }
        }

        /// <summary>
        /// Returns a representation of the current object that is suitable for debugging.
        /// </summary>
        /// <returns>The current object.</returns>
        public override string ToString()
        {
            // Bounds print in hexadecimal, so negative bounds appear as their two's-complement
            // form.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:x}-{1:x}",
                this.LowerBound, this.UpperBound);
        }
    }
}
