using PostSharp.Sdk.AspectWeaver;

/// <summary>
/// State associated with an advice group.
/// </summary>
internal struct AdviceGroupState
{
    public readonly AdviceGroup AdviceGroup;

    public AdviceDelegate PrimaryAdvice;

    public AdviceDelegate SecondaryAdvice;

    public AdviceGroupState( AdviceGroup adviceGroup )
        : this()
    {
        this.AdviceGroup = adviceGroup;
    }
}
