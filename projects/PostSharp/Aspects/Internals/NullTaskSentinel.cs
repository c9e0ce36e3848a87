namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Set by woven code as the return value of an async method that leaves through an await rather than a return,
    /// so that advices can tell the two apart.
    /// </summary>
    public sealed class NullTaskSentinel
    {
        private NullTaskSentinel()
        {
        }

        public static NullTaskSentinel Instance { get; } = new NullTaskSentinel();
    }
}
