namespace PostSharp.VisualStudio.Model.Code
{
    /// <summary>
    /// The operator that an operator method implements. Each name is the one that follows <c>op_</c> in the
    /// method's name; unary operators carry <see cref="UnaryFlag"/>, conversion operators <see cref="ConversionFlag"/>.
    /// </summary>
    public enum OperatorSemantic
    {
        Addition = 1,
        Subtraction,
        Multiply,
        Division,
        Modulus,
        ExclusiveOr,
        BitwiseAnd,
        BitwiseOr,
        LogicalAnd,
        LogicalOr,
        Assign,
        LeftShift,
        RightShift,
        Equality,
        GreaterThan,
        LessThan,
        Inequality,
        GreaterThanOrEqual,
        LessThanOrEqual,
        MemberSelection,
        RightShiftAssignment,
        MultiplicationAssignment,
        PointerToMemberSelection,
        SubtractionAssignment,
        ExclusiveOrAssignment,
        LeftShiftAssignment,
        ModulusAssignment,
        AdditionAssignment,
        BitwiseAndAssignment,
        BitwiseOrAssignment,
        Comma,
        DivisionAssignment,

        UnaryFlag = 0x100,
        Decrement = UnaryFlag | 1,
        Increment = UnaryFlag | 2,
        UnaryNegation = UnaryFlag | 3,
        UnaryPlus = UnaryFlag | 4,
        LogicalNot = UnaryFlag | 5,
        OnesComplement = UnaryFlag | 6,
        True = UnaryFlag | 7,
        False = UnaryFlag | 8,
        AddressOf = UnaryFlag | 9,
        PointerDereference = UnaryFlag | 10,

        ConversionFlag = 0x200,
        Implicit = ConversionFlag | 1,
        Explicit = ConversionFlag | 2
    }
}
