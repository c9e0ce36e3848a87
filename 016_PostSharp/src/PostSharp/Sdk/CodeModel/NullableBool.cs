/*
 * Represents a three-state boolean (true, false, null) stored as one int, with lifted logical
 * operators so that an unknown operand keeps the result unknown unless the other operand decides
 * it. Comparison and negation return NullableBool rather than bool, while the implicit conversion
 * to bool collapses null to false.
 */
namespace PostSharp.Sdk.CodeModel
{
    using System;

    public struct NullableBool : IEquatable<NullableBool>
    {
        /// <summary>
        /// Encodes the state: 0 is Null, 1 is True, 2 is False; because the code for Null is zero,
        /// default(NullableBool) equals Null.
        /// </summary>
        private readonly int value;

        private NullableBool(int value)
        {
            this.value = value;
        }

        public NullableBool(bool value)
        {
            this.value = value ? 1 : 2;
        }

        public static readonly NullableBool True = new NullableBool(1);

        public static readonly NullableBool False = new NullableBool(2);

        public static readonly NullableBool Null = new NullableBool(0);

        public bool IsNull
        {
            get
            {
                return this.value == 0;
            }
        }

        /// <summary>
        /// Both sides must be non-null and hold the same code, so Null.Equals(Null) is false.
        /// </summary>
        public bool Equals(NullableBool other)
        {
            return this.value != 0 && other.value != 0 && this.value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is NullableBool && this.Equals((NullableBool)obj);
        }

        public override int GetHashCode()
        {
            return this.value;
        }

        /// <summary>
        /// Null is neither true nor false here, so short-circuit &amp;&amp; and || fall through to
        /// the &amp; and | operators when the left side is Null.
        /// </summary>
        public static bool operator true(NullableBool value)
        {
            return value.value == 1;
        }

        public static bool operator false(NullableBool value)
        {
            return value.value == 2;
        }

        public static implicit operator NullableBool(bool value)
        {
            return new NullableBool(value);
        }

        /// <summary>
        /// Null converts to false, as does False; only True gives true.
        /// </summary>
        public static implicit operator bool(NullableBool value)
        {
            return value.value == 1;
        }

        public static NullableBool operator ==(NullableBool left, NullableBool right)
        {
            if (left.IsNull || right.IsNull)
            {
                return NullableBool.Null;
            }

            return (NullableBool)(left.value == right.value);
        }

        public static NullableBool operator !=(NullableBool left, NullableBool right)
        {
            if (left.IsNull || right.IsNull)
            {
                return NullableBool.Null;
            }

            return (NullableBool)!(left.value == right.value);
        }

        /// <summary>
        /// True on either side wins even against Null; otherwise any Null gives Null, so Null |
        /// False is Null.
        /// </summary>
        public static NullableBool operator |(NullableBool left, NullableBool right)
        {
            if (left.value == 1 || right.value == 1)
            {
                return True;
            }

            if (left.IsNull || right.IsNull)
            {
                return NullableBool.Null;
            }

            return NullableBool.False;
        }

        /// <summary>
        /// Only True &amp; True gives True; otherwise any Null gives Null, e.g. Null &amp; False is
        /// Null, while True &amp; False is False.
        /// </summary>
        public static NullableBool operator &(NullableBool left, NullableBool right)
        {
            if (left.value == 1 && right.value == 1)
            {
                return True;
            }

            if (left.IsNull || right.IsNull)
            {
                return NullableBool.Null;
            }

            return NullableBool.False;
        }

        public static NullableBool operator !(NullableBool value)
        {
            switch (value.value)
            {
                case 0:
                    return NullableBool.Null;

                case 1:
                    return NullableBool.False;

                case 2:
                    return NullableBool.True;
                // Only reachable if the int holds a code other than 0, 1 or 2, which the
                // constructors shown never produce.
                default:
                    throw Utilities.ExceptionHelper.CreateInvalidEnumerationValueException(value.value, "value.value");
            }
        }

        public override string ToString()
        {
            switch (this.value)
            {
                case 0:
                    return "Null";
                case 1:
                    return "True";
                case 2:
                    return "False";
                default:
                    throw Utilities.ExceptionHelper.CreateInvalidEnumerationValueException(this.value, "this.value");
            }
        }
    }
}
