namespace PostSharp.Reflection
{
    /// <summary>
    /// Kind of state machine that the compiler generates for a method.
    /// </summary>
    public enum StateMachineKind
    {
        None,
        Iterator,
        Async,
        AsyncIterator,
        Asynchronous = Async,
        AsynchronousIterator = AsyncIterator,
        AsyncTask = Async
    }
}
