using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// A service that the package starts when the IDE has initialized, without anyone asking for it, and disposes of
    /// with itself.
    /// </summary>
    public interface IAutoStartService : IDisposable
    {
        void StartService();
    }

    /// <summary>
    /// A service that the package starts, asynchronously, when the IDE has initialized, and disposes of with itself.
    /// </summary>
    public interface IAsyncAutoStartService : IDisposable
    {
        Task StartServiceAsync();
    }
}
