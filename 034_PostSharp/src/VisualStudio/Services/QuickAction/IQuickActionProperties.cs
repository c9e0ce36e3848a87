using System.ComponentModel;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IQuickActionProperties
{
    IQuickAction QuickAction { get; }

    /// <summary>
    /// Priority level of past or planned transformations.
    /// </summary>
    float Priority { get; }
    
    /// <summary>
    /// Gets a short sentence that gives the purpose of this quick action.
    /// It could be a verb phrase (e.g. 'Log performance of "better" class').
    /// </summary>
    string Caption { get; }

    /// <summary>
    /// Gets a longer text that describes the effect of this quick action
    /// and which may be used in a tool tip.
    /// </summary>
    string Description { get; }

}
