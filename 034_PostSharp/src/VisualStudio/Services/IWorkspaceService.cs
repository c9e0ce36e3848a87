/*
 * Exposes the current solution, events for its opening, closing and updating, and whether a
 * refresh is underway and why.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services;

public interface IWorkspaceService : INotifyPropertyChanged
{
    /// <summary>
    /// Nullable; the events carry no data, so handlers re-read this or await GetSolutionAsync,
    /// which may also return null.
    /// </summary>
    PsSolutionInfo? Solution { get; }

    Task<PsSolutionInfo?> GetSolutionAsync(CancellationToken cancellationToken = default);

    event EventHandler? SolutionOpened;

    event EventHandler? SolutionClosed;

    event EventHandler? SolutionUpdated;

    bool IsRefreshing { get; }

    string? RefreshingReason { get; }
}
