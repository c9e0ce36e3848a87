/*
 * Holds two metrics display flags for a view. They are read from editable metrics options during
 * asynchronous initialization and written back on each change. Callers obtain instances through
 * CreateAsync, which waits for initialization. Each setter updates its cached field, then sets the
 * matching option and saves.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Metrics;

[NotifyPropertyChanged]
[ThreadAffine]
public class MetricsConfigurationViewModel : AsyncInitializedObject
{
    /// <summary>
    /// Cached copies of the option values; the getters read these rather than the options object.
    /// </summary>
    private bool showAvoidedRatio;
    private bool showSavedRatio;

    [Reference]
    private IMetricsOptions? readOnlyMetricsOptions { get; set; }

    /// <summary>
    /// Awaits initialization before returning, so the returned instance's flags already hold the
    /// stored option values.
    /// </summary>
    public static async ValueTask<MetricsConfigurationViewModel> CreateAsync( CancellationToken cancellationToken = default )
    {
        MetricsConfigurationViewModel instance = new MetricsConfigurationViewModel();

        await instance.WhenInitializedAsync( cancellationToken );

        return instance;
    }

    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        var options = (IMetricsOptions) this.readOnlyMetricsOptions.GetEditable();
        this.showAvoidedRatio = options.ShowAvoidedRatio;
        this.showSavedRatio = options.ShowSavedRatio;

        return Task.CompletedTask;
    }

    public bool ShowAvoidedRatio
    {
        get => this.showAvoidedRatio;
        set
        {
            this.showAvoidedRatio = value;
            // Editable options are fetched on every set and saved at once, so each toggle is
            // persisted on its own.
            var options = (IMetricsOptions) this.readOnlyMetricsOptions.GetEditable();
            options.ShowAvoidedRatio = value;
            options.Save();
        }
    }

    public bool ShowSavedRatio
    {
        get => this.showSavedRatio;
        set
        {
            this.showSavedRatio = value;
            var options = (IMetricsOptions) this.readOnlyMetricsOptions.GetEditable();
            options.ShowSavedRatio = value;
            options.Save();
        }
    }
}
