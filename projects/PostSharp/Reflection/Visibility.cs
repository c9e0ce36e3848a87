namespace PostSharp.Reflection
{
    /// <summary>
    /// Visibility of a member that the weaver introduces.
    /// </summary>
    public enum Visibility
    {
        Public,
        Family,
        Assembly,
        FamilyOrAssembly,
        FamilyAndAssembly,
        Private
    }
}
