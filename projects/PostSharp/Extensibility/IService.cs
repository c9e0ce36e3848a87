namespace PostSharp.Extensibility
{
    /// <summary>
    /// Marks the interfaces of the services that a project offers (see <see cref="IProject.GetService{T}"/>).
    /// </summary>
    public interface IService
    {
    }
}
