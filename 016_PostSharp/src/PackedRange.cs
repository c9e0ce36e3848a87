using System;
using System.Globalization;

internal struct PackedRange
{
    private readonly int start;
    private readonly int end;

    /// <summary>
    /// Bounds are stored as their bitwise complements, so a default instance, with both fields
    /// zero, reads as empty.
    /// </summary>
    public PackedRange(int lowerBound, int upperBound)
    {
        this.start = ~lowerBound;
        this.end = ~upperBound;
    }

    public int Lower() { return ~this.start; }

    public int Upper() { return ~this.end; }

    public bool IsEmpty() { return this.start == 0; }

    /// <summary>
    /// Interval arithmetic in which an empty operand makes the result empty; adding [1,3] and
    /// [10,20] gives [11,23].
    /// </summary>
    public static PackedRange Add(PackedRange x, PackedRange y)
    {
        if (x.IsEmpty() || y.IsEmpty())
            return new PackedRange();
        else
            return new PackedRange(x.Lower() + y.Lower(), x.Upper() + y.Upper());
    }

    public static PackedRange Add(PackedRange x, int y)
    {
        if (x.IsEmpty())
            return new PackedRange();
        else
            return new PackedRange(x.Lower() + y, x.Upper() + y);
    }

    /// <summary>
    /// Subtraction pairs the opposite bounds so the result covers every difference: [5,9] minus
    /// [1,2] gives [3,8].
    /// </summary>
    public static PackedRange Subtract(PackedRange x, PackedRange y)
    {
        if (x.IsEmpty() || y.IsEmpty())
            return new PackedRange();

        else
            return new PackedRange(x.Lower() - y.Upper(), x.Upper() - y.Lower());
    }

    public static PackedRange Subtract(PackedRange x, int y)
    {
        if (x.IsEmpty())
            return new PackedRange();

        return new PackedRange(x.Lower() - y, x.Upper() - y);
    }

    /// <summary>
    /// Empty is treated as the widest case; a range fully inside -128..127 is Int8, one crossing
    /// -128 or 127 is Int32, and one lying wholly beyond either limit is Int16, so [100,200] is
    /// Int32 and [200,300] is Int16.
    /// </summary>
    public RangeKind Classify()
    {
        if (this.IsEmpty())
            return RangeKind.Int32;

        if (Lower() >= -128 && Upper() <= 127)
            return RangeKind.Int8;

        if (Lower() <= -128 && Upper() >= -128 || Lower() <= 127 && Upper() >= 127)
            return RangeKind.Int32;

        return RangeKind.Int16;
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0:x}-{1:x}", this.Lower(), this.Upper());
    }
}
