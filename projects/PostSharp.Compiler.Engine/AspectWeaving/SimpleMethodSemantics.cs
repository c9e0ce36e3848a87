namespace PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode
{
    /// <summary>
    /// How the lines of code of a method are counted (<c>SimpleMethodSemanticsDetectionService</c>): on its own type
    /// (<see cref="Standard"/>), on the first enclosing type that is not compiler-generated (a local or anonymous
    /// function or a state machine's <c>MoveNext</c>), or not at all (other compiler-generated code).
    /// </summary>
    internal enum SimpleMethodSemantics
    {
        Standard,
        LocalAnonymousOrStateMachine,
        CompilerGenerated
    }
}
