namespace PostSharp.Reflection
{
    /// <summary>
    /// The kind of state machine that the compiler made of a method, given by
    /// <see cref="ReflectionHelper.GetStateMachineKind"/>.
    /// </summary>
    public enum StateMachineKind
    {
        None,
        Iterator,
        Async,
        AsyncIterator,

        // Other names of the same kinds, used by the weaver, the caching aspects and the logging plug-in.
        Asynchronous = Async,
        AsynchronousIterator = AsyncIterator,
        AsyncTask = Async,
        AsyncMethod = Async,
        AsyncMethodBuilder = Async,
        AsyncMethodUsingAsyncTaskMethodBuilder = Async,
        CompilerAsync = Async,
        Enumerator = Iterator
    }
}
