namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// What the weaver does when it introduces an interface that the target type already implements.
    /// </summary>
    public enum InterfaceOverrideAction
    {
        Default,
        Fail = Default,
        Ignore
    }

    /// <summary>
    /// What the weaver does when it introduces a member that the target type already has.
    /// </summary>
    public enum MemberOverrideAction
    {
        Default,
        Fail = Default,
        Ignore,
        OverrideOrFail,
        OverrideOrIgnore
    }
}
