using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// A service that the package starts when the IDE has initialized, without anyone asking for it.
    /// </summary>
    public interface IAutoStartService
    {
        void StartService();
    }

    /// <summary>
    /// A service that the package starts, asynchronously, when the IDE has initialized.
    /// </summary>
    public interface IAsyncAutoStartService
    {
        Task StartServiceAsync();
    }
}
