namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// What a command of the package needs before it runs (034's package names it; in no part).
    /// </summary>
    public enum QuickActionRequirements
    {
        /// <summary>
        /// A solution with at least one project.
        /// </summary>
        NonEmptySolution
    }
}
