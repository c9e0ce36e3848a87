/*
 * Contract for a logging back end: its package dependency, display caption, short name, ranking
 * value and configuration help link.
 */
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    public interface ILoggingBackEnd
    {
        DependencySpec Package { get; }
        string Caption { get; }
        string Name { get; }
        float Priority { get; }
        string ConfigurationHyperlink { get; }
    }
}
