namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Custom attribute indicating that the value of a field must be taken into account when deciding whether to apply
    /// an advice.
    /// </summary>
    public sealed class ValueAttribute : AdviceParameterAttribute
    {
    }
}
