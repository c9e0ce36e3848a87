/*
 * Visibility of a quick action; Default is 0, Hidden 1, Featured 2.
 */
namespace PostSharp.VisualStudio.Services.QuickAction;

public enum QuickActionVisibility
{
    Default,
    Hidden,
    Featured
}
