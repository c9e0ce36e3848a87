/*
 * Flag set with one distinct bit per member, 0 through 53, so a value is built by OR-ing members
 * and read by masking. The underlying type is long because the highest bits lie beyond the 32 bits
 * of an int.
 */
using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the weaver may leave out of the code that calls an OnMethodBoundary advice, found by analysing the advice.
    /// </summary>
    [Flags]
    public enum MethodExecutionAdviceOptimizations : long
    {
        /// <summary>
        /// Every shift uses 1L: with an int, 1 &lt;&lt; 32 wraps round to 1 because C# masks the
        /// shift count to five bits, and InstanceVariable would then collide with
        /// IgnoreGetArguments.
        /// </summary>
        None = 0,
        IgnoreGetArguments = 1L << 0,
        IgnoreSetArguments = 1L << 1,
        IgnoreGetInstance = 1L << 2,
        IgnoreSetInstance = 1L << 3,
        IgnoreGetMethod = 1L << 4,
        IgnoreGetException = 1L << 5,
        IgnoreGetReturnValue = 1L << 6,
        IgnoreSetReturnValue = 1L << 7,
        IgnoreGetMethodExecutionTag = 1L << 8,
        IgnoreSetMethodExecutionTag = 1L << 9,
        IgnoreSetFlowBehavior = 1L << 10,
        IgnoreGetYieldValue = 1L << 11,
        IgnoreSetYieldValue = 1L << 12,
        IgnoreGetDeclarationIdentifier = 1L << 13,
        IgnoreEventArgs = 1L << 14,
        NonOverridden = 1L << 15,
        EnableHandleException = 1L << 16,
        MethodSuccessExists = 1L << 17,
        NoArguments = 1L << 18,
        NoContextLoad = 1L << 19,
        NoInstanceToCapture = 1L << 20,
        NoSetMethod = 1L << 21,
        SendNoThis = 1L << 22,
        Custom = 1L << 23,
        ArgumentsSkipRestoring = 1L << 24,
        ArgumentsSkipWeaving = 1L << 25,
        DeclarationIdentifierVariable = 1L << 26,
        DeclarationIdentifierWeaving = 1L << 27,
        ExceptionSkipWeaving = 1L << 28,
        FlowBehaviorSkipRestoring = 1L << 29,
        InstanceSkipRestoring = 1L << 30,
        /// <summary>
        /// Bit 31 is the last bit that fits in an int. An unchecked cast to int keeps only the low
        /// 32 bits, so every flag from InstanceVariable on would be lost.
        /// </summary>
        InstanceSkipWeaving = 1L << 31,
        InstanceVariable = 1L << 32,
        LookupArguments = 1L << 33,
        LookupDeclarationIdentifier = 1L << 34,
        LookupException = 1L << 35,
        LookupInstance = 1L << 36,
        LookupMethod = 1L << 37,
        LookupMethodExecutionTag = 1L << 38,
        LookupReturnValue = 1L << 39,
        LookupYieldValue = 1L << 40,
        MethodBaseWeaving = 1L << 41,
        MethodExecutionTagSkipRestoring = 1L << 42,
        MethodExecutionTagSkipWeaving = 1L << 43,
        ReturnValueSkipRestoring = 1L << 44,
        ReturnValueSkipWeaving = 1L << 45,
        ValueSkipRestoring = 1L << 46,
        ValueSkipWeaving = 1L << 47,
        WriteArgument = 1L << 48,
        WriteFlowBehavior = 1L << 49,
        WriteInstance = 1L << 50,
        WriteMethodExecutionTag = 1L << 51,
        WriteReturnValue = 1L << 52,
        WriteYieldValue = 1L << 53,
        /// <summary>
        /// All ORs every one of the 54 members, so it equals (1L &lt;&lt; 54) − 1, with each bit
        /// from 0 to 53 set; (x &amp; All) == x holds just when x has no bit outside the defined
        /// members.
        /// </summary>
        All = IgnoreGetArguments | IgnoreSetArguments | IgnoreGetInstance | IgnoreSetInstance | IgnoreGetMethod | IgnoreGetException | IgnoreGetReturnValue | IgnoreSetReturnValue | IgnoreGetMethodExecutionTag | IgnoreSetMethodExecutionTag | IgnoreSetFlowBehavior | IgnoreGetYieldValue | IgnoreSetYieldValue | IgnoreGetDeclarationIdentifier | IgnoreEventArgs | NonOverridden | EnableHandleException | MethodSuccessExists | NoArguments | NoContextLoad | NoInstanceToCapture | NoSetMethod | SendNoThis | Custom | ArgumentsSkipRestoring | ArgumentsSkipWeaving | DeclarationIdentifierVariable | DeclarationIdentifierWeaving | ExceptionSkipWeaving | FlowBehaviorSkipRestoring | InstanceSkipRestoring | InstanceSkipWeaving | InstanceVariable | LookupArguments | LookupDeclarationIdentifier | LookupException | LookupInstance | LookupMethod | LookupMethodExecutionTag | LookupReturnValue | LookupYieldValue | MethodBaseWeaving | MethodExecutionTagSkipRestoring | MethodExecutionTagSkipWeaving | ReturnValueSkipRestoring | ReturnValueSkipWeaving | ValueSkipRestoring | ValueSkipWeaving | WriteArgument | WriteFlowBehavior | WriteInstance | WriteMethodExecutionTag | WriteReturnValue | WriteYieldValue
    }
}
