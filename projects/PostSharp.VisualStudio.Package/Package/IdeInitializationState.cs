namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The state of the package's start that <see cref="PostSharpPackage"/> keeps once its services are initialized
    /// (034 creates it and reads nothing of it).
    /// </summary>
    internal sealed class IdeInitializationState
    {
    }
}
