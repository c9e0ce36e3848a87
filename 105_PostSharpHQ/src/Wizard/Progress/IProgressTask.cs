/*
 * Defines an asynchronous, cancellable task with a caption and a long-running flag, which reports
 * status text through an observer while it executes.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
namespace PostSharp.HQ.Wizard.Progress
{
    [Immutable]
    public interface IProgressTask : INotifyPropertyChanged
    {
        string Caption { get; }

        bool IsLongRunning { get; }

        Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken);
    }
}
