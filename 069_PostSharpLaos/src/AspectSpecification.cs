namespace PostSharp.Laos
{
    /// <summary>
    /// Indicates the source from which a specific aspect must be loaded.
    /// </summary>
    [System.Obsolete( "Replaced by PostSharp.Aspects.AspectSpecification", true )]
    public sealed class AspectSpecification
    {
    }
}
