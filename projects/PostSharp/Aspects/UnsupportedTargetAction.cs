namespace PostSharp.Aspects
{
    /// <summary>
    /// What the weaver does with an advice on a method it cannot advise (for instance an async iterator).
    /// </summary>
    public enum UnsupportedTargetAction
    {
        Default,
        Error,
        Fail = Error,
        Fallback,
        Ignore
    }
}
