namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Marks a service that lives on the IDE's main thread: it is created there, and an import of it from an object
    /// that is not thread-affine goes through <see cref="AsyncRef{T}"/>.
    /// </summary>
    public interface IThreadAffineService
    {
    }
}
