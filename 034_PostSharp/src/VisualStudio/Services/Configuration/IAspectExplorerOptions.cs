/*
 * Grouping and sort choices, and options holding a sort and a grouping for the upper panel but
 * only a sort for the lower.
 */
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public enum CodeGrouping
{        
    None = 0,
    Namespace = 1,
    /// <summary>
    /// Implicit values continue from Namespace = 1: NamespaceType is 2, Type 3, up to ProjectType
    /// 7; inserting a member renumbers all later ones.
    /// </summary>
    NamespaceType,
    Type,
    Project,
    ProjectNamespace,
    ProjectNamespaceType,
    ProjectType
}

public enum CodeSortOrder
{
    Alphabetically,

    ByObjectType,

    ByObjectAccess
}

public interface IAspectExplorerOptions : IOptions, IAsyncInitializedService
{
    CodeSortOrder UpperPanelSortOrder { get; set; }

    CodeGrouping UpperPanelGrouping { get; set; }

    CodeSortOrder LowerPanelSortOrder { get; set; }
}
