namespace PostSharp.Reflection.MethodBody
{
    /// <summary>
    /// Level of abstraction at which <see cref="IMethodBodyService"/> gives a method body.
    /// </summary>
    public enum MethodBodyAbstractionLevel
    {
        /// <summary>The instruction blocks and sequences as read from the IL.</summary>
        Instructions,

        /// <summary>An expression tree built from the instructions (the evaluation stack resolved).</summary>
        Syntax
    }

    /// <summary>
    /// Role of a block in exception handling.
    /// </summary>
    public enum ExceptionHandlerKind
    {
        /// <summary>A plain block (or a protected one).</summary>
        Block,

        /// <summary>The handler of a <c>catch</c>, filtered or <c>fault</c> clause.</summary>
        Catch,

        /// <summary>The filter block of a filtered clause.</summary>
        Filter,

        /// <summary>The handler of a <c>finally</c> clause.</summary>
        Finally
    }

    /// <summary>
    /// Alignment of an indirect memory access (the <c>unaligned.</c> prefix).
    /// </summary>
    public enum AddressAlignment
    {
        Default,
        One,
        Two,
        Four
    }

    /// <summary>
    /// Kind of an <see cref="IMethodBodyElement"/>. Names that mean the same element share their value.
    /// </summary>
    public enum MethodBodyElementKind
    {
        MethodBody,
        InstructionBlock,
        Statement,
        StatementExpression = Statement,
        GotoExpression,
        ConditionalExpression,
        Switch,
        Return,
        Throw,

        // Leaves.
        ConstantExpression,
        This,
        ArgumentList,
        Parameter,
        Variable,
        LocalVariable = Variable,
        VariableReference,
        FieldExpression,
        Token,
        MethodPointerExpression,
        SizeOf,
        DefaultValue,

        // Calls and allocations.
        MethodCallExpression,
        NewObject,
        NewArrayExpression,
        LocalAllocate,
        CopyBuffer,
        InitBufferExpression,

        // Unary operators.
        AddressOf,
        LVA,
        ValueOf,
        ParenthesizedExpression,
        Negate,
        Not,
        Convert,
        ConvertChecked,
        CheckFinite,
        Cast,
        IsInstance,
        Box,
        Unbox,
        ArrayLength,
        MakeRefAny,
        RefAnyType,
        RefAnyValue,

        // Binary operators.
        Assign,
        AssignRef,
        Compare,
        Add,
        AddChecked,
        Subtract,
        SubtractChecked,
        Multiply,
        MultiplyChecked,
        Divide,
        Modulo,
        And,
        Or,
        ExclusiveOr,
        LeftShift,
        RightShift,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        ArrayElement
    }
}
