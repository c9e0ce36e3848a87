using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// A step of a settings process (install an extension, unregister a licence…) that a progress page or the
    /// command line runs in turn. Declared in no part under this namespace (105 has an older form under
    /// PostSharp.HQ.Wizard.Progress): written from its callers and implementers (040, 119).
    /// </summary>
    public interface IProgressTask
    {
        /// <summary>What the step does, shown to the user.</summary>
        string Caption { get; }

        /// <summary>Whether the step takes long enough to show its own progress.</summary>
        bool IsLongRunning { get; }

        Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken );
    }

    /// <summary>
    /// Receives the status of a running <see cref="IProgressTask"/>.
    /// </summary>
    public interface IProgressTaskObserver
    {
        void SetStatusText( string status );
    }
}
